/*
 * Turns a nullable decimal temperature, held in the unit of tempUnit_Celsjusz, into display text
 * for WPF bindings, converting it to the unit named by the ShowTempAs setting.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using SAM1.Controls;

namespace SAM1
{
    [ValueConversion(typeof(decimal?), typeof(string))]
    public class TempConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            if (value == null)
                return "---";

            TempConversion tc;

            // Case-sensitive parse; if ShowTempAs matches no member name, tc keeps the enum's
            // default value, and anything other than Farenheit or Kelvin falls through to the
            // unconverted value.
            Enum.TryParse(
                Properties.Settings.Default.ShowTempAs,
                false,
                out tc);

            switch (tc)
            {
                case TempConversion.Farenheit:
                    {
                        // For example 25 becomes 25 * 1.8 + 32 = 77.0 with the Farenheit unit, and
                        // as Kelvin 25 + 273.15 gives 298.15.
                        return ((decimal)value * 1.8m + 32).ToString()
                            + " " + Properties.Resources.tempUnit_Farenheit;
                    }
                case TempConversion.Kelvin:
                    {
                        return ((decimal)value + 273.15m).ToString()
                            + " " + Properties.Resources.tempUnit_Kelvin;
                    }
            }

            return value.ToString()
                    + " " + Properties.Resources.tempUnit_Celsjusz;
        }

        /// <summary>
        /// Only one-way conversion is supported; displayed text cannot be turned back into a value.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
