/*
 * Lets the user choose how temperatures are shown. The control binds to its own ShowTempAs
 * property and fills a combo box with every TempConversion value, each labelled with its resource
 * text. Save stores the choice in user settings, refreshes the owner MainWindow's temperature
 * label and closes the hosting window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using SAM1.Properties;
namespace SAM1.Controls
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Starts from the saved setting, so changes stay on this control until Save writes them
        /// back.
        /// </summary>
        public string ShowTempAs { get; set; } = Settings.Default.ShowTempAs;

        public SettingsControl()
        {
            DataContext = this;
            InitializeComponent();
            FillComboBoxs();
        }

        private void FillComboBoxs()
        {
            Dictionary<TempConversion,string> pairs = new Dictionary<TempConversion, string>() ;
            foreach (TempConversion conversion in Enum.GetValues(typeof(TempConversion)))
            {
                // The resource key is built from the enum name, e.g. Celsius gives
                // "TempConversion_Celsius".
                pairs.Add(conversion,Properties.Resources.ResourceManager.GetString("TempConversion_" + conversion.ToString()));
            }
            // The selection yields the enum key, while the list shows the resource text.
            comboBoxTemps.SelectedValuePath = "Key";
            comboBoxTemps.DisplayMemberPath = "Value";
            comboBoxTemps.ItemsSource = pairs;

        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.ShowTempAs = this.ShowTempAs;
            Settings.Default.Save();
            // The hosting window's Owner must be a MainWindow for the label refresh below.
            Window parent = Window.GetWindow(this);
            (parent.Owner as MainWindow).labelTempValue.Text= (string)new TempConverter().Convert(MainWindow.tempInCelsius, typeof(string),null,null);
            parent.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Window parent = Window.GetWindow(this);
            parent.Close();
        }
    }
}
