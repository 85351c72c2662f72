/*
 * Three temperature units, numbered 0 to 2.
 */
using SAM1.Properties;
using System.Windows;


namespace SAM1.Controls
{
    enum TempConversion
    {
        Celsius = 0,
        Farenheit = 1,
        Kelvin = 2
    }

}
