/*
 * Lets the user edit the detector's configuration and send it to the device, read it back, or save
 * and load a favorite. The fields work on SAM_Communication.Detector.Configuration through the
 * DataContext, and the combo boxes are filled from enums with localized labels. The start hour is
 * shifted between stored and displayed time through TimeInUTC. Validation errors raised inside the
 * control are counted, so the send button stays disabled while any remain. Each device operation
 * shows a wait dialog, runs the blocking call on a background task, and posts the result message
 * and dialog cleanup back to the UI thread.
 */
using SAM1.Communication;
using static SAM1.Communication.SAM_Configuration;
using SAM1.Properties;
using SerialNumberManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SAM1.Controls
{
    /// <summary>
    /// Interaction logic for configurationControl.xaml
    /// </summary>
    public partial class configurationControl : UserControl
    {
        /// <summary>
        /// Number of validation errors currently reported inside this control. buttonSend is
        /// enabled only while it is zero.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Created once in the constructor and used to complete serial numbers typed in service
        /// mode.
        /// </summary>
        SerialNumberManager.SerialNumberManager serialNumberManager;
        /// <summary>
        /// The combo boxes are filled, and the local time zone selected, before the control loads.
        /// So TimeInUTC already has a zone when BindingNewData first runs.
        /// </summary>
        public configurationControl()
        {
            serialNumberManager = SerialNumberManager.SerialNumberManager.Create();
            InitializeComponent();
            FillComboBoxs();
            this.Loaded += ConfigurationControl_Loaded;
            // Validation.ErrorEvent bubbles up from descendant elements, so this single handler
            // can count errors from all fields.
            this.AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnErrorEvent));

        }

        /// <summary>
        /// Converts between the start hour stored in the configuration and the hour shown in the
        /// editor, using only the whole hours of the selected zone's base offset. Example: stored
        /// 10 with a UTC+2 zone shows 8, and saving 8 stores 10 again. Hours wrap at midnight, so
        /// stored 1 with UTC+2 shows 23. Daylight saving and half-hour offsets are not taken into
        /// account.
        /// </summary>
        private int TimeInUTC
        {
            get
            {
                if (comboBoxLocalisation.SelectedItem is TimeZoneInfo item)
                {
                    int val = SAM_Communication.Detector.Configuration.startTime;
                    // With a negative offset such as UTC-5, stored 22 shows (22 + 5 + 24) % 24 =
                    // 3.
                    return (val - item.BaseUtcOffset.Hours + 24) % 24;
                }
                // With no zone selected, the stored hour is shown unchanged.
                return SAM_Communication.Detector.Configuration.startTime ;
            }
            set
            {
                if (comboBoxLocalisation.SelectedItem is TimeZoneInfo item)
                {                    
                    // Inverse of the getter: shown 3 with UTC-5 stores (3 - 5 + 24) % 24 = 22.
                    SAM_Communication.Detector.Configuration.startTime = (value + item.BaseUtcOffset.Hours + 24) % 24;
                }
                else
                    SAM_Communication.Detector.Configuration.startTime = value ;
            }
        }
        /// <summary>
        /// Points the form at the detector's current configuration and hides the password box again
        /// until the user asks to change it. DataContext is set to null first, so the bindings
        /// refresh even when Configuration is the same object as before.
        /// </summary>
        void BindingNewData()
        {
            labelMQTTPassword.Visibility = textBoxMQTTPassword.Visibility = Visibility.Collapsed;
            ButtonChangeMQTTPassword.Visibility = Visibility.Visible;
            this.DataContext = null;
            this.DataContext = SAM_Communication.Detector.Configuration;
            // The start hour is set here from TimeInUTC, so it appears in the selected zone's time
            // rather than as stored.
            textBoxStartTime.Value = TimeInUTC;
        }

        /// <summary>
        /// Wczytuje dane do kontrolki
        /// </summary>
        private void ConfigurationControl_Loaded(object sender, RoutedEventArgs e)
        {
            BindingNewData();
            // Serial-number completion is attached only in service mode. Otherwise the factory
            // settings panel is removed from the grid and the field set to null.
            if (App.isSerwiceMode)
            {
                textBoxSN.TextChanged += TextBoxSN_TextChanged;
            }
            else
            {
                MainGrid.Children.Remove(FactorySettingsPanel);
                FactorySettingsPanel = null;
            }
        }
        /// <summary>
        /// Acts only on edits that add text, so deleting characters never triggers completion. When
        /// the text, with trailing dashes trimmed, matches the initial serial-number format, it is
        /// replaced by the generated full number and the caret moves to the end so typing continues
        /// after it.
        /// </summary>
        private void TextBoxSN_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.Changes.Count > 0 )
            {
                if (e.Changes.Any(x=>x.AddedLength > 0))
                {
                    if (serialNumberManager.IsInitialSerialNumberFormatValid(textBoxSN.Text.TrimEnd('-')))
                    {
                        textBoxSN.Text = serialNumberManager.GenerateSerialNubmer(textBoxSN.Text.TrimEnd('-'));
                        textBoxSN.CaretIndex = textBoxSN.Text.Length; 
                    }
                }
            }
        }

        /// <summary>
        /// Obsługuje zdarzenia błędu wprowadzonych danych
        /// </summary>
        private void OnErrorEvent(object sender, RoutedEventArgs e)
        {
            var args = e as ValidationErrorEventArgs;
            // The handler is registered only for Validation.ErrorEvent, so any other argument type
            // is treated as an error.
            if (args == null)
            {
                throw new Exception("Unexpected event args");
            }

            // WPF reports each validation error once as Added and later as Removed, so the count
            // returns to zero when every field is valid again.
            switch (args.Action)
            {
                case ValidationErrorEventAction.Added:
                    errorCount++;
                    break;
                case ValidationErrorEventAction.Removed:
                    errorCount--;
                    break;
                default:
                    throw new Exception("Unknown action");
            }

            // Re-evaluated on every change, so the button follows the count in both directions.
            buttonSend.IsEnabled = errorCount == 0;
        }

        /// <summary>
        /// Wypełnia danymi komponenty wyboru listowego
        /// </summary>
        private void FillComboBoxs()
        {
            //test okresowy
            var tf = new Dictionary<TestFrequency, string>();

            // Each enum value maps to a resource string named by a prefix plus the member name,
            // for example "TestFrequency_" followed by the value. The combo box selects by Key and
            // displays Value; the other combo boxes below repeat this pattern.
            foreach (TestFrequency c in Enum.GetValues(typeof(TestFrequency)))
                tf.Add(c, Properties.Resources.ResourceManager.GetString("TestFrequency_" + c.ToString()));

            comboBoxPeriod.SelectedValuePath = "Key";
            comboBoxPeriod.DisplayMemberPath = "Value";
            comboBoxPeriod.ItemsSource = tf;



            //strefa czasowa
            comboBoxLocalisation.ItemsSource = TimeZoneInfo.GetSystemTimeZones();
            // The local zone is the default selection, and TimeInUTC uses whatever zone is
            // selected here.
            comboBoxLocalisation.SelectedItem = TimeZoneInfo.Local;
            var es = new Dictionary<ExtraSensor, string>();


            foreach (ExtraSensor sensor in Enum.GetValues(typeof(ExtraSensor)))
                es.Add(sensor, Properties.Resources.ResourceManager.GetString("ExtraSensor_" + sensor.ToString()));

            comboBoxExtraSensor.SelectedValuePath = "Key";
            comboBoxExtraSensor.DisplayMemberPath = "Value";
            comboBoxExtraSensor.ItemsSource = es;

            var sensors = new Dictionary<SensorType, string>();

            foreach (SensorType sensor in Enum.GetValues(typeof(SensorType)))
                sensors.Add(sensor, Properties.Resources.ResourceManager.GetString("SensorType_" + sensor.ToString()));

            comboBoxSensorType.SelectedValuePath = "Key";
            comboBoxSensorType.DisplayMemberPath = "Value";
            comboBoxSensorType.ItemsSource = sensors;

            var t = new Dictionary<CommunicationType, string>();

            // CommunicationType.NaN is left out of the list, so it cannot be chosen.
            foreach (CommunicationType c in Enum.GetValues(typeof(CommunicationType)))
                if(c!= CommunicationType.NaN)
                    t.Add(c, Properties.Resources.ResourceManager.GetString("CommunicationType_" + c.ToString()));

            comboBoxComType.SelectedValuePath = "Key";
            comboBoxComType.DisplayMemberPath = "Value";
            comboBoxComType.ItemsSource = t;
        }

        /// <summary>
        /// Wysyła konfigurację do detektora
        /// </summary>
        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens while Detector is null.
            if (SAM_Communication.Detector != null )
            {
                ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(true);
                WaitDialog.ShowWaitForm(Properties.Resources.SendConfiguration, (MainWindow)Application.Current.MainWindow);
                // The edited hour is written back through TimeInUTC before the task starts, so
                // SaveConfiguration sends the converted value.
                TimeInUTC = Convert.ToInt32(textBoxStartTime.Value);                
                // The device call runs on a task away from the UI thread, so the window stays
                // responsive. All UI work afterwards is posted back through the Dispatcher.
                Task.Factory.StartNew(() => {
                    if (SAM_Communication.Detector.SaveConfiguration())
                    {
                        // On success the main view is cleared as well as notified.
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowNotifer(Properties.Resources.ConfigurationSaveOK);
                            ((MainWindow)Application.Current.MainWindow).ClearView();
                        });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowWorning(Properties.Resources.ConfigurationSaveError);
                        });
                    }                    
                    // The wait dialog is closed in its own dispatcher call, queued after the
                    // result message, on success and failure alike.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        WaitDialog.CloseWaitForm();
                        ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(false);
                    });
                });                
            }
        }

        /// <summary>
        /// Wczytuje konfigurację z detektora
        /// </summary>
        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
            if (SAM_Communication.Detector != null )
            {
                ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(true);
                WaitDialog.ShowWaitForm(Properties.Resources.LoadConfiguration, (MainWindow)Application.Current.MainWindow);
                Task.Factory.StartNew(() => {
                    // ReadConfiguration blocks on the device, so it runs inside the task like the
                    // save.
                    if (SAM_Communication.Detector.ReadConfiguration())
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            // The form is rebound so it shows the values just read, including the
                            // start hour converted through TimeInUTC.
                            BindingNewData();
                            ((MainWindow)Application.Current.MainWindow).ShowNotifer(Properties.Resources.ConfigurationLoadOK);
                        });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowWorning(Properties.Resources.ConfigurationLoadError);
                        });
                    }                    
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        WaitDialog.CloseWaitForm();
                        ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(false);
                    });
                });                
            }
        }

        /// <summary>
        /// Follows the same flow as buttonSend_Click, but stores the configuration as the favorite
        /// and leaves the main view as it is.
        /// </summary>
        private void buttonSaveFavorite_Click(object sender, RoutedEventArgs e)
        {
            if (SAM_Communication.Detector != null)
            {
                ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(true);
                WaitDialog.ShowWaitForm(Properties.Resources.SendConfiguration, (MainWindow)Application.Current.MainWindow);
                // As in buttonSend_Click, the hour is converted into the configuration before
                // saving.
                TimeInUTC = Convert.ToInt32(textBoxStartTime.Value);
                Task.Factory.StartNew(() => {
                    if (SAM_Communication.Detector.SaveConfigurationAsFavorite())
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowNotifer(Properties.Resources.ConfigurationSaveOK);
                        });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowWorning(Properties.Resources.ConfigurationSaveError);
                        });
                    }
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        WaitDialog.CloseWaitForm();
                        ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(false);
                    });
                });
            }
        }

        /// <summary>
        /// Follows the same flow as buttonLoad_Click, reading the favorite configuration instead
        /// and rebinding the form on success.
        /// </summary>
        private void buttonLoadFavorite_Click(object sender, RoutedEventArgs e)
        {
            if (SAM_Communication.Detector != null)
            {
                ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(true);
                WaitDialog.ShowWaitForm(Properties.Resources.LoadConfiguration, (MainWindow)Application.Current.MainWindow);
                Task.Factory.StartNew(() => {
                    if (SAM_Communication.Detector.ReadFavoriteConfiguration())
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            BindingNewData();
                            ((MainWindow)Application.Current.MainWindow).ShowNotifer(Properties.Resources.ConfigurationLoadOK);
                        });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowWorning(Properties.Resources.ConfigurationLoadError);
                        });
                    }
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        WaitDialog.CloseWaitForm();
                        ((MainWindow)Application.Current.MainWindow).SetStyleShowDialog(false);
                    });
                });
            }
        }

        /// <summary>
        /// Wywołuje okno diagnostyczne
        /// </summary>
        private void buttonCheckDetector_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the application's main window is a MainWindow.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.RunDiagnosticView();
            }
        }

        /// <summary>
        /// Reveals the password field that BindingNewData hides. It stays visible until the next
        /// rebind.
        /// </summary>
        private void ButtonChangeMQTTPassword_Click(object sender, RoutedEventArgs e)
        {
            labelMQTTPassword.Visibility = textBoxMQTTPassword.Visibility = Visibility.Visible;
            ButtonChangeMQTTPassword.Visibility = Visibility.Collapsed;
        }
    }
}
