/*
 * Main window of a WPF desktop program that shows whether a SAM device is connected, shows its
 * live temperature, humidity and distance readings, and drives updates of both the program and the
 * device firmware. On load it subscribes to NewVersionDownloader events and to the SAM_Finder
 * device-change event, then starts the device search. When SAM_Communication.Detector is set, the
 * main panel gets a configuration control and the detector's reading events are hooked up; when it
 * is null, the view is reset. Handlers for these outside events queue their control updates
 * through Dispatcher.BeginInvoke. Each firmware-update path pauses the finder around a modal
 * WindowUpdate and restarts it afterwards. Program updates download on a background task behind a
 * progress dialog, then the downloaded file is launched and the application shuts down.
 */
using SAM1.Communication;
using SAM1.Controls;
using SerialNumberManager;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using MahApps.Metro.Controls;
using System.Diagnostics;
using SAM1.Properties;
using static SAM1.Communication.SAM_Communication;
using System.Security.Principal;
using MaterialDesignThemes.Wpf;

namespace SAM1
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Last raw temperature received from the detector, stored before conversion for display;
        /// null when the device reported no value. Static and internal, so other code in the
        /// assembly can read it without a window reference.
        /// </summary>
        internal static decimal? tempInCelsius;

        /// <summary>
        /// Starts as the library's default message settings and is replaced in FormatNotify once
        /// resources are reachable; used by the three-argument ShowNotifer and the program-update
        /// notification.
        /// </summary>
        private Notification.Wpf.Base.TextContentSettings DefaultMessageSettingsForNotifucation = Notification.Wpf.Constants.NotificationConstants.MessageSettings;
        /// <summary>
        /// Starts with every reading label blank and its icon hidden until the first value arrives.
        /// The title is the resource name plus the assembly version, and debug or service mode each
        /// append a marker and turn the title red.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            labelHumValue.Text = "";
            humiditlyIcon.Visibility = Visibility.Hidden;
            labelTempValue.Text = "";
            temperatureIcon.Visibility = Visibility.Hidden;

            labelDistansValue.Text = "";
            distansIcon.Visibility = Visibility.Hidden;
            labelNewVersion.Visibility = Visibility.Hidden;

            // Subscriptions and notification styling wait for Loaded, because ActualWidth, which
            // FormatNotify reads, is only set after layout.
            this.Loaded += MainWindow_Loaded;
            Title = Properties.Resources.SAM1 + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (App.isDebugMode)
            {
                Title += " <<< DEBUG >>> ";
                TitleForeground = Brushes.Red;
            }
            if (App.isSerwiceMode)
            {
                Title += " <<< SERWIS MODE >>> ";
                TitleForeground = Brushes.Red;
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            NewVersionDownloader.OnNewFirmvareDownload += NewVersionDownloader_OnNewFirmvareDownload;
            NewVersionDownloader.OnNewSoftwareFound += NewVersionDownloader_OnNewSoftwareFound;
            NewVersionDownloader.OnDownloadProgress += NewVersionDownloader_OnDownloadProgress;
            NewVersionDownloader.OnDownloadEnd += NewVersionDownloader_OnDownloadEnd;

            // Handlers are attached before init and StartFind so that events these raise are not
            // missed.
            NewVersionDownloader.init();
            SAM_Finder.OnDetectDeviceChange += SAM_Finder_OnDetectDevice;
            SAM_Finder.StartFind();
            FormatNotify();
        }

        private void NewVersionDownloader_OnNewFirmvareDownload()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateLabelUpdateFirmware();
            }));
        }

        /// <summary>
        /// Resets the status text, readings and icons and re-evaluates the firmware label. A
        /// DiagnosticControl in the first panel slot is kept so that a diagnostic session survives
        /// a disconnect; any other content, such as the configuration control, is removed.
        /// </summary>
        public void ClearView()
        {
            labelDeviceConnectedStatus.Text = Properties.Resources.DeviceNoFound;
            labelTempValue.Text = "";
            labelHumValue.Text = "";
            labelDistansValue.Text = "";
            temperatureIcon.Visibility = Visibility.Hidden;
            humiditlyIcon.Visibility = Visibility.Hidden;
            distansIcon.Visibility = Visibility.Hidden;
            UpdateLabelUpdateFirmware();
            if (mainPanel.Children.Count > 0)
            {
                if (!(mainPanel.Children[0] is DiagnosticControl))
                {
                    mainPanel.Children.Clear();
                }
            }
        }
        /// <summary>
        /// Runs on every device change, and is also called directly by labelNewVersion_Click. With
        /// no detector it queues ClearView and returns. Otherwise it queues a rebuild of the panel,
        /// replacing whatever it held (a diagnostic view included) with a fresh
        /// configurationControl, and sets the status to three lines: connected text, serial number,
        /// and firmware version.
        /// </summary>
        private void SAM_Finder_OnDetectDevice()
        {
            if(SAM_Communication.Detector == null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ClearView();
                }));
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                mainPanel.Children.Clear();
                labelDeviceConnectedStatus.Text = Properties.Resources.ConnectedDevice +"\n"+ Detector.Configuration.SN +"\n"+ Properties.Resources.FirmvareVersion + " " + Detector.Configuration.softVersion;

                UpdateLabelUpdateFirmware();
                configurationControl ctrl = new configurationControl();

                mainPanel.Children.Add(ctrl);
            }));

            // Event subscription and StartOnLineWork run on the calling thread right away; only
            // the control updates above are queued to the dispatcher.
            Detector.onTemperatureUpdate += Detector_onTemperatureUpdate;
            Detector.onHumeditlyUpdate += Detector_onHumeditlyUpdate;
            Detector.onDistansUpdate += Detector_onDistansUpdate;

            Detector.StartOnLineWork();
        }

        /// <summary>
        /// Hides the label when no device is connected or no local firmware file version is known.
        /// When the device version and file version differ, for example device "1.2" and file
        /// "1.3", the label shows ClickToUpdate with its %1% placeholder replaced by "1.3".
        /// </summary>
        private void UpdateLabelUpdateFirmware()
        {
            if(SAM_Communication.Detector == null || NewVersionDownloader.localFirmvareFileVersion == null)
            {
                labelNewVersion.Visibility = Visibility.Hidden;
                return;
            }

                        //разные
            if (SAM_Communication.Detector.Configuration.softVersion !=
                NewVersionDownloader.localFirmvareFileVersion)
            {
                labelNewVersion.Content = Properties.Resources.ClickToUpdate.Replace("%1%",NewVersionDownloader.localFirmvareFileVersion);
                labelNewVersion.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Queued through the dispatcher so it can be called from any thread; the DiagnosticControl
        /// it installs is the one ClearView leaves in place.
        /// </summary>
        public void RunDiagnosticView()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mainPanel.Children.Clear();
                DiagnosticControl ctrl = new DiagnosticControl();

                mainPanel.Children.Add(ctrl);
            }));
        }
        /// <summary>
        /// Opens or closes the dialogSerwis dialog host.
        /// </summary>
        public void SetStyleShowDialog(bool show)
        {
            dialogSerwis.IsOpen = show;
        }



        /// <summary>
        /// The raw value is kept in tempInCelsius, and the text comes from TempConverter with a
        /// string target and no parameter or culture. Exceptions during the update are caught, so a
        /// bad value leaves the previous text in place.
        /// </summary>
        private void Detector_onTemperatureUpdate(decimal? newTemp)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    temperatureIcon.Visibility = Visibility.Visible;
                    tempInCelsius = newTemp;
                    labelTempValue.Text = (string)(new TempConverter()).Convert(newTemp, typeof(string), null, null);
                }
                catch (Exception ex)
                {

                }
            }));
        }
        /// <summary>
        /// Null shows "---"; otherwise the decimal is formatted with the current culture and a
        /// percent suffix, for example 45.5 becomes "45.5 %" (or "45,5 %" under a comma-decimal
        /// culture).
        /// </summary>
        private void Detector_onHumeditlyUpdate(decimal? newHum)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    humiditlyIcon.Visibility = Visibility.Visible;
                    if (newHum != null)
                    {
                        labelHumValue.Text = newHum.ToString() + " %";
                    }
                    else
                    {
                        labelHumValue.Text = "---";
                    }
                }
                catch (Exception ex)
                {

                }
            }));
        }

        /// <summary>
        /// Same pattern as humidity with a millimetre suffix: 120 becomes "120 mm", and null shows
        /// "---".
        /// </summary>
        private void Detector_onDistansUpdate(decimal? newDistans)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    distansIcon.Visibility = Visibility.Visible;
                    if (newDistans != null)
                    {
                        labelDistansValue.Text = newDistans.ToString() + " mm";
                    }
                    else
                    {
                        labelDistansValue.Text = "---";
                    }
                }
                catch (Exception ex)
                {

                }
            }));
        }

        /// <summary>
        /// Sets process-wide constants of the notification library, so the styling applies to every
        /// notification shown after this call. Maximum width is the window's width at load time,
        /// and placement is top centre. Background and foreground come from theme brushes;
        /// TryFindResource returns null if a key is missing.
        /// </summary>
        void FormatNotify()
        {


            Notification.Wpf.Constants.NotificationConstants.MaxWidth = ActualWidth;

            Notification.Wpf.Constants.NotificationConstants.MessagePosition =
                            Notification.Wpf.Controls.NotificationPosition.TopCenter;

            var backbr = (Brush)TryFindResource("SecondaryHueMidBrush");

            Notification.Wpf.Constants.NotificationConstants.InformationBackgroundColor = backbr;

            Notification.Wpf.Constants.NotificationConstants.DefaultBackgroundColor = backbr;
            Notification.Wpf.Constants.NotificationConstants.DefaultForegroundColor =
                (Brush)TryFindResource("SecondaryHueMidForegroundBrush");
            Notification.Wpf.Constants.NotificationConstants.DefaulTextTrimType = Notification.Wpf.NotificationTextTrimType.SymbolTrim;
            // The shared message settings use the MahApps control font at size 20, left-aligned
            // and vertically centred.
            DefaultMessageSettingsForNotifucation = new Notification.Wpf.Base.TextContentSettings
            {
                FontFamily = (FontFamily)(TryFindResource("MahApps.Fonts.Family.Control")),
                FontSize = 20,
                FontStyle = System.Windows.FontStyles.Normal,
                FontWeight = FontWeights.Normal,
                TextAlignment = TextAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalTextAlignment = VerticalAlignment.Center,
                Opacity = 1.00,
            };
        }

        /// <summary>
        /// Informational toast with three text rows, symbol trimming and the info icon, shown for 3
        /// seconds and not closed by a click. A call with only a string binds to this overload
        /// rather than the one below, because C# prefers the candidate that needs no omitted
        /// optional parameters.
        /// </summary>
        public void ShowNotifer(string text)
        {
            var not = new Notification.Wpf.NotificationContent
            {
                Title = "",
                Message = text,
                Type = Notification.Wpf.NotificationType.Information,
                RowsCount = 3,
                TrimType = Notification.Wpf.NotificationTextTrimType.SymbolTrim,
                CloseOnClick = false,
                Icon = (System.Windows.Shapes.Path)TryFindResource("InfoIcon"),
                MessageTextSettings = new Notification.Wpf.Base.TextContentSettings
                {
                    FontStyle = FontStyles.Normal,
                    FontFamily = (FontFamily)(TryFindResource("MahApps.Fonts.Family.Control")),
                    FontSize = 20,
                    FontWeight = FontWeights.Normal,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalTextAlignment = VerticalAlignment.Center,
                    Opacity = 1.00,
                }
            };

            NotifingArea.Show(not, new TimeSpan(0, 0, 3));
        }
        /// <summary>
        /// Warning toast with normal trimming, shown for 3 seconds. It sets no font size and no
        /// CloseOnClick, so those keep the library defaults.
        /// </summary>
        public void ShowWorning(string text)
        {
            var not = new Notification.Wpf.NotificationContent
            {
                Title = "",
                Message = text,
                Type = Notification.Wpf.NotificationType.Warning,
                RowsCount = 3,
                TrimType = Notification.Wpf.NotificationTextTrimType.Normal,
                Icon = (System.Windows.Shapes.Path)TryFindResource("InfoIcon"),
                MessageTextSettings = new Notification.Wpf.Base.TextContentSettings
                {
                    FontStyle = FontStyles.Normal,
                    FontFamily = (FontFamily)(TryFindResource("MahApps.Fonts.Family.Control")),
                    FontWeight = FontWeights.Normal,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalTextAlignment = VerticalAlignment.Center,
                    Opacity = 1.00,
                }
            };

            NotifingArea.Show(not, new TimeSpan(0, 0, 3));
        }
        /// <summary>
        /// Reached when a type, icon or click action is passed. Type defaults to Success, the icon
        /// falls back to InfoIcon, and styling comes from the shared settings built in
        /// FormatNotify. The toast shows for 5 seconds, and actionOnClick is handed to the
        /// notification area.
        /// </summary>
        public void ShowNotifer(string text, Notification.Wpf.NotificationType notificationType = Notification.Wpf.NotificationType.Success,
                                System.Windows.Shapes.Path icon = null, Action actionOnClick = null)
        {
            var not = new Notification.Wpf.NotificationContent
            {
                Title = "",
                Message = text,
                Type = notificationType,
                CloseOnClick = false,
                Icon = icon != null ? icon : (System.Windows.Shapes.Path)TryFindResource("InfoIcon"),
                MessageTextSettings = DefaultMessageSettingsForNotifucation
            };

            NotifingArea.Show(not, new TimeSpan(0, 0, 5), actionOnClick);
        }

        /// <summary>
        /// Offers the new program version with Install and Cancel buttons. The "%" in the resource
        /// text is replaced by the version string. Install starts the download; Cancel does nothing
        /// beyond the close that CloseOnClick gives.
        /// </summary>
        private void NewVersionDownloader_OnNewSoftwareFound(string newVersion)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var not = new Notification.Wpf.NotificationContent
                {
                    Title = Properties.Resources.SAM1Update,
                    Message = Properties.Resources.SAMNewVersion.Replace("%", newVersion),
                    Type = Notification.Wpf.NotificationType.Notification,
                    CloseOnClick = true,
                    Icon = (System.Windows.Shapes.Path)TryFindResource("UpdateSettings"),
                    LeftButtonAction = () =>
                    {
                        RunUpdateApplication();
                    },
                    RightButtonAction = () =>
                    {
                    },
                    LeftButtonContent = Properties.Resources.ButtonInstall,
                    RightButtonContent = Properties.Resources.cancelButton,
                    MessageTextSettings = DefaultMessageSettingsForNotifucation
                };

                
                

                // TimeSpan.MaxValue keeps the offer on screen until the user picks a button.
                NotifingArea.Show(not, TimeSpan.MaxValue, null, null, false, false);
            }));
        }
        /// <summary>
        /// Forwards download percentages to the progress dialog opened in RunUpdateApplication, on
        /// the UI thread.
        /// </summary>
        private void NewVersionDownloader_OnDownloadProgress(int percent)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SAM1.Controls.ProgressDialog.SetProgressValue(percent);
            }));
        }
        /// <summary>
        /// Shows the progress dialog first, then runs the download on the thread pool so the window
        /// stays responsive. This method does not observe the task's result; the window reacts to
        /// completion through the OnDownloadEnd handler.
        /// </summary>
        private void RunUpdateApplication()
        {
            SAM1.Controls.ProgressDialog.ShowProgressForm(Properties.Resources.DownloadingUpdate, this);

            Task.Run(() =>
            {
                return NewVersionDownloader.DownloadNewVersionApplication();
            });
        }

        /// <summary>
        /// On success, textInfo is treated as a file path and opened through the shell, so the
        /// operating system's file association decides how it runs. Application shutdown is queued
        /// on the dispatcher. On failure, textInfo is not shown; a generic warning appears and the
        /// progress dialog closes.
        /// </summary>
        private void NewVersionDownloader_OnDownloadEnd(bool ok, string textInfo)
        {
            if (ok)
            {
                Task.Run(() =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { UseShellExecute = true, FileName = textInfo });
                });

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
            else
            {

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowWorning(Properties.Resources.UpdateDownloadError);
                    SAM1.Controls.ProgressDialog.CloseProgressForm();
                }));
            }

        }
        /// <summary>
        /// Opens the setupMenu context menu from window resources directly below the setup button.
        /// </summary>
        private void buttonSetup_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = this.FindResource("setupMenu") as ContextMenu;
            cm.PlacementTarget = buttonSetup;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsEnabled = true;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Both network checks run synchronously on the UI thread with true passed in. Null or
        /// empty from both shows "no update found". A non-empty firmware version shows the
        /// firmware-download notice. When only a program version is returned, this method shows
        /// nothing itself.
        /// </summary>
        private void updateItemMenu_Click(object sender, RoutedEventArgs e)
        {
            var appVersion = NewVersionDownloader.tryCheckedNewVersionApplicationOnNetwork(true);
            var firmvare = NewVersionDownloader.tryCheckedNewVersionFirmwareOnNetwork(true);

            if (String.IsNullOrEmpty(firmvare) && String.IsNullOrEmpty(appVersion))
            {
                ShowNotifer(Properties.Resources.NoFoundAnyUpdate);
                return;
            }
            if (!String.IsNullOrEmpty(firmvare))
            {
                ShowNotifer(Properties.Resources.DownloadNewFirmwareVersion);
            }
        }

        /// <summary>
        /// With a device connected, it takes the labelNewVersion_Click path so the update window
        /// receives the current configuration. Without one, WindowUpdate opens with a null
        /// configuration. The finder stays paused for the whole modal dialog and is restarted after
        /// it closes, even when the window throws.
        /// </summary>
        private void updateDevice_Click(object sender, RoutedEventArgs e)
        {
            if(SAM_Communication.Detector != null)
            {
                labelNewVersion_Click(null,null);
                return;
            }
            

            SAM_Finder.StopFind();

            try
            {
                WindowUpdate window = new WindowUpdate(null);
                window.ShowDialog();
            }
            catch (Exception wex)
            {
                ShowWorning(Properties.Resources.WindowUpdate_StatuErrror);
            }

            SAM_Finder.StartFind();
        }

        /// <summary>
        /// Accepts only an existing .urf file. When unpacking fails, the current detector is
        /// disposed and cleared. The flow then continues into updateDevice_Click, which opens the
        /// update window with no configuration when the detector is null, or with the device's
        /// configuration when a detector is still present.
        /// </summary>
        private void updateFromFile_Click(object sender, RoutedEventArgs e)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "URF file|*.urf";
            fileDialog.DefaultExt = ".urf";
            fileDialog.CheckFileExists= true;
            fileDialog.CheckPathExists= true;

            var open = fileDialog.ShowDialog();

            if (open == true)
            {
                bool ok = NewVersionDownloader.UnpackUrf(fileDialog.FileName);

                if (!ok)
                {
                    Detector?.Dispose();
                    Detector = null;
                }
                updateDevice_Click(null, null);
            }
        }

        /// <summary>
        /// Pauses the finder; with no device it restarts the finder and returns without opening
        /// anything.
        /// </summary>
        private void labelNewVersion_Click(object sender, RoutedEventArgs e)
        {
            SAM_Finder.StopFind();

            if (SAM_Communication.Detector == null)
            {
                SAM_Finder.StartFind();
                return;
            }
            // A JSON round trip makes a separate copy of the configuration, so WindowUpdate gets
            // data that does not depend on the detector destroyed next.
            var configuration = JsonConvert.DeserializeObject<SAM_Configuration>(JsonConvert.SerializeObject(SAM_Communication.Detector.Configuration));

            SAM_Communication.DestroyDetector();

            // Calling the device-change handler directly refreshes the view for whatever Detector
            // holds after DestroyDetector; when that is null, it queues ClearView.
            SAM_Finder_OnDetectDevice();

            try
            {
                WindowUpdate window = new WindowUpdate(configuration);
                window.ShowDialog();
            }
            catch (Exception wex)
            {
                ShowWorning(Properties.Resources.WindowUpdate_StatuErrror);
            }

            SAM_Finder.StartFind();
        }

        /// <summary>
        /// Hosts SettingsControl in a modal, fixed-size window centred on this one, with no close,
        /// minimise or maximise buttons and no system menu.
        /// </summary>
        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new MahApps.Metro.Controls.MetroWindow()
            {
                Owner = this,
                Content = new SAM1.Controls.SettingsControl(),
                ShowInTaskbar = false,
                ShowCloseButton = false,
                IsCloseButtonEnabled = false,
                ShowMinButton = false,
                ShowMaxRestoreButton = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowDialogsOverTitleBar = false,
                ShowIconOnTitleBar = false,
                ShowSystemMenu = false,
                ShowTitleBar = true,
                Title = SAM1.Properties.Resources.titleSettings
            };
            settingsWindow.ShowDialog();
        }
    }
}
