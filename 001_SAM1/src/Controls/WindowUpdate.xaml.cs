/*
 * Runs a board firmware update in its own window. The board's file comes from
 * NewVersionDownloader.InfoAboutURF, chosen by the given configuration's PCB version when the
 * package has an entry for it and otherwise by the user, and the update starts on a background
 * task one second later. The task polls NewVersionDownloader.DetectBootMode, waiting a second
 * between tries, until a board port appears, then writes the file through UpdateHex and reports
 * each stage through Device_onStatusChange. The cancel button and closing the window cancel the
 * token the task waits on, and reaching End closes the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SAM1.Communication;

namespace SAM1.Controls
{
    public partial class WindowUpdate
    {
        /// <summary>
        /// Used as a one-shot delay: Timer_Elapsed stops it before starting the update, so the
        /// update begins one second after Loaded or the start button.
        /// </summary>
        readonly System.Timers.Timer timer = new System.Timers.Timer();
        SAM_Configuration detector_conf;
        StackPanel selectPCBPanel;
        Button butStartUpdate;

        /// <summary>
        /// Created on the UI thread for each update run; cancelled by the cancel button and by
        /// closing the window.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;
        Task updateTask;
        /// <summary>
        /// Steps reported to Device_onStatusChange; ButtonCancel_Click reads the latest one to
        /// decide whether it may close the window.
        /// </summary>
        private enum UpdateStep
        {
            Idle,
            WaitToBootMode,
            Error,
            Cancelation,
            UpdateUpdate,
            End
        }

        /// <summary>
        /// Written on the update task before the UI catches up, so ButtonCancel_Click can see a
        /// step the controls do not show yet.
        /// </summary>
        private UpdateStep _currentStep;
        /// <summary>
        /// Set as a side effect of FindHexFilePath and read by the update task, which is why the
        /// board selection is locked once the update starts.
        /// </summary>
        private string hexFilePath = null;

        public WindowUpdate()
        {
            InitializeComponent();
        }



        public WindowUpdate(SAM_Configuration conf) : this()
        {
            Owner = Application.Current.MainWindow;
            this.Loaded += WindowUpdate_Loaded;
            this.Closing += WindowUpdate_Closing;
            detector_conf = conf;
        }

        private void WindowUpdate_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closed from the title bar too: the timer and the wait for boot mode stop with the window.
            timer.Stop();
            _cancellationTokenSource?.Cancel();
        }

        void Device_onUpdateProgress(int percent)
        {
            Dispatcher.Invoke(() => { progressBar.Value = percent; });
        }

        /// <summary>
        /// A configuration whose PCB version has an entry in the package starts the update on its
        /// own; otherwise the user picks a board first.
        /// </summary>
        void WindowUpdate_Loaded(object sender, RoutedEventArgs e)
        {
            SAM_Communication.DestroyDetector();
            
            RowPCB.Height = GridLength.Auto;
            timer.Interval = 1000;
            timer.Elapsed += Timer_Elapsed;

            if(detector_conf != null && FindHexFilePath(detector_conf.pcbVersion))
            {
                timer.Start();
            }
            else
            {
                PreparePCBVersionSelect();
            }
            UpdateLayout();
        }

        /// <summary>
        /// Builds the board selector at runtime in grid row 1. No package information puts the
        /// window straight into the Error step.
        /// </summary>
        void PreparePCBVersionSelect()
        {
            var pcbs = GetAllPCBFromURF();
            if(pcbs == null)
            {
                Device_onStatusChange(UpdateStep.Error);
                return;
            }

            selectPCBPanel = new StackPanel();
            selectPCBPanel.Orientation = Orientation.Horizontal;

            TextBlock tb = new TextBlock();
            tb.Text = Properties.Resources.SelectPCBToUpdate;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Style = (Style)TryFindResource("labelSetting");

            butStartUpdate = new Button();
            butStartUpdate.Content = Properties.Resources.StartUpdate;
            butStartUpdate.Click += ButtonStartUpdate_Click;
            butStartUpdate.IsEnabled = false;
            butStartUpdate.VerticalAlignment = VerticalAlignment.Center;

            var cb = new ComboBox();
            cb.SelectionChanged += Cb_SelectionChanged;
            cb.ItemsSource = pcbs;
            // Setting SelectedIndex fires Cb_SelectionChanged at once, which needs butStartUpdate
            // to exist already; the start button therefore reflects the first board before the
            // user touches the list.
            cb.SelectedIndex = 0;
            // A single board leaves nothing to choose, so the list is locked.
            cb.IsEnabled = cb.Items.Count > 1;
            cb.VerticalAlignment = VerticalAlignment.Center;
            
            cb.Style = (Style)TryFindResource("comboBoxSetting");

            selectPCBPanel.Children.Add(tb);
            selectPCBPanel.Children.Add(cb);
            selectPCBPanel.Children.Add(butStartUpdate);
            Grid.SetRow(selectPCBPanel, 1);
            Grid.SetColumn(selectPCBPanel, 0);
            Grid.SetColumnSpan(selectPCBPanel, 3);

            MainPanel.Children.Add(selectPCBPanel);
            progressBar.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Enables the start button only when the chosen PCB version has a file entry, and through
        /// FindHexFilePath points hexFilePath at it.
        /// </summary>
        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(sender is ComboBox comboBox)
            {
                if(comboBox.SelectedValue is int pcbVersion)
                {
                    if(FindHexFilePath(pcbVersion))
                    {
                        butStartUpdate.IsEnabled = true;
                        return;
                    }
                }
            }
            butStartUpdate.IsEnabled = false;
        }

        /// <summary>
        /// Locks the selector so hexFilePath cannot change under the running update, then lets the
        /// timer start it a second later.
        /// </summary>
        void ButtonStartUpdate_Click(object sender, RoutedEventArgs e)
        {
            selectPCBPanel.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            timer.Start();
        }

        /// <summary>
        /// The timer fires on a pool thread. The token source and task are created on the UI
        /// thread, and the task then runs StartUpdate off it.
        /// </summary>
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            Dispatcher.Invoke(() =>
            {
                _cancellationTokenSource = new CancellationTokenSource();
                updateTask = new Task(() => StartUpdate(_cancellationTokenSource.Token));
                updateTask.Start();
            });
        }

        /// <summary>
        /// Resolves the first SAM1 entry with the given PCB version to a path inside
        /// localURFDirectory, e.g. PCB 3 with FileName board.hex gives that folder plus board.hex;
        /// otherwise clears hexFilePath. Returns whether an entry was found.
        /// </summary>
        bool FindHexFilePath(int findPCB)
        {
            if (NewVersionDownloader.InfoAboutURF == null || NewVersionDownloader.InfoAboutURF.SAM1 == null)
            {
                hexFilePath = null;
                return false;
            }

            foreach(var sam in NewVersionDownloader.InfoAboutURF.SAM1)
            {
                if(findPCB == sam.PCBVersion)
                {
                    hexFilePath = System.IO.Path.Combine(NewVersionDownloader.localURFDirectory, sam.FileName);
                    return true;
                }
            }
            hexFilePath = null;
            return false;
        }

        /// <summary>
        /// Lists PCB versions in package order, duplicates kept; null when no package is loaded.
        /// </summary>
        int[] GetAllPCBFromURF()
        {
            if (NewVersionDownloader.InfoAboutURF == null || NewVersionDownloader.InfoAboutURF.SAM1 == null)
            {
                return null;
            }
            var all = new System.Collections.Generic.List<int>();
            foreach (var sam in NewVersionDownloader.InfoAboutURF.SAM1)
            {
                all.Add(sam.PCBVersion);
            }
            return all.ToArray();
        }


        /// <summary>
        /// Checks the file on disk first, so a package entry whose file has since vanished ends in
        /// Error without polling.
        /// </summary>
        private void StartUpdate(CancellationToken ct)
        {
            if (System.IO.File.Exists(hexFilePath))
            {
                PrepareViewSetBootMode(ct);
            }
            else
            {
                Device_onStatusChange(UpdateStep.Error);
                return;
            }
        }

        /// <summary>
        /// Polls until one outcome: cancellation, a tool failure (null), or a port, which is
        /// flashed at once. An empty result means no board in boot mode yet and waits a second, a
        /// wait the token cuts short by throwing OperationCanceledException.
        /// </summary>
        private void PrepareViewSetBootMode(CancellationToken ct)
        {
            

            Device_onStatusChange(UpdateStep.WaitToBootMode);

            bool waitForBootMode = true;

            

            while (waitForBootMode)
            {
                var portName = NewVersionDownloader.DetectBootMode();

                // Checked before acting on the result so a run cancelled while the tool was
                // listing devices does not go on to flash.
                if (ct.IsCancellationRequested)
                {
                    Device_onStatusChange(UpdateStep.Cancelation);
                    break;
                }
                else if (portName == null)
                {


                    Device_onStatusChange(UpdateStep.Error);
                    break;
                }
                else if (!string.IsNullOrEmpty(portName))
                {
                    Device_onStatusChange(UpdateStep.UpdateUpdate);
                    if (NewVersionDownloader.UpdateHex(portName, hexFilePath))
                    {
                        Device_onStatusChange(UpdateStep.End);
                        break;
                    }
                    else
                    {
                        Device_onStatusChange(UpdateStep.Error);
                        break;
                    }
                }
                else
                {
                    try
                    {
                        Task.Delay(1000).Wait(ct);
                    }
                    catch (OperationCanceledException e)
                    {
                        Device_onStatusChange(UpdateStep.Cancelation);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Records the step at once on the calling thread, then updates the controls asynchronously
        /// on the UI thread at Input priority.
        /// </summary>
        void Device_onStatusChange(UpdateStep step, int stepIndex = -1, int stepCount = -1)
        {
            _currentStep = step;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                switch (step)
                {
                    case UpdateStep.WaitToBootMode:
                        {
                            System.Diagnostics.Trace.WriteLine("UpDate step: WaitToBootMode");

                            waitControl.Visibility = Visibility.Visible;
                            LabelStatus.Text = Properties.Resources.WindowUpdate_StatusWaitToBootMode;
                            LabelStatus.ClearValue(ForegroundProperty);
                            ButtonCancel.Content = Properties.Resources.cancelButton;
                            ButtonCancel.Visibility = Visibility.Visible;
                            progressBar.IsIndeterminate = true;
                            progressBar.Visibility = Visibility.Visible;
                            progressBar.Foreground = Brushes.Yellow;
                        }
                        break;
                    case UpdateStep.Error:
                        {
                            System.Diagnostics.Trace.WriteLine("DeviceUpdate UI: Update error ");

                            waitControl.Visibility = Visibility.Hidden;
                            LabelStatus.Text = Properties.Resources.WindowUpdate_StatuErrror;
                            LabelStatus.Foreground = Brushes.Red;
                            ButtonCancel.Content = Properties.Resources.ButtonClose;
                            ButtonCancel.Visibility = Visibility.Visible;
                            progressBar.Foreground = Brushes.Red;
                            progressBar.Visibility = Visibility.Visible;
                        }
                        break;
                    case UpdateStep.Cancelation:
                        {
                            System.Diagnostics.Trace.WriteLine("DeviceUpdate UI: cancellation ");

                            waitControl.Visibility = Visibility.Hidden;
                            LabelStatus.Text = Properties.Resources.WindowUpdate_StatusCancelation;
                            LabelStatus.Foreground = Brushes.Red;
                            ButtonCancel.Content = Properties.Resources.ButtonClose;
                            ButtonCancel.Visibility = Visibility.Visible;
                            progressBar.Visibility = Visibility.Hidden;
                        }
                        break;
                    case UpdateStep.UpdateUpdate:
                        {
                            System.Diagnostics.Trace.WriteLine("DeviceUpdate UI: Update update ");

                            waitControl.Visibility = Visibility.Visible;
                            LabelStatus.Text = Properties.Resources.WindowUpdate_UpdateUpdate;
                            LabelStatus.ClearValue(ForegroundProperty);
                            ButtonCancel.Content = Properties.Resources.cancelButton;
                            ButtonCancel.Visibility = Visibility.Visible;
                            progressBar.IsIndeterminate = true;
                            progressBar.Foreground = Brushes.Green;
                            progressBar.Visibility = Visibility.Visible;

                        }
                        break;
                    case UpdateStep.End:
                        {
        
                            // The window closes through the cancel handler, which accepts End,
                            // waits for the finished task and disposes it.
                            ButtonCancel_Click(null, null);
                        }
                        break;
                }
            }));
        }

        void ShowSuccesDialogAndClose()
        {
            Dispatcher.Invoke(() =>
            {
            });
        }

        /// <summary>
        /// Acts only in the Idle, WaitToBootMode, Error and End steps, so a click while the board
        /// is being written does nothing. It cancels the token, then blocks the UI thread until the
        /// task returns, which during boot-mode polling may take as long as the current tool run.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if ( _currentStep == UpdateStep.Idle ||
                _currentStep == UpdateStep.WaitToBootMode ||
                _currentStep == UpdateStep.Error ||
                _currentStep == UpdateStep.End)
            {
                if (_cancellationTokenSource != null)
                    _cancellationTokenSource.Cancel();

                if (updateTask != null)
                {
                    updateTask.Wait();
                    updateTask.Dispose();
                    updateTask = null;
                }
                this.Close();
            }
        }
    }
}
