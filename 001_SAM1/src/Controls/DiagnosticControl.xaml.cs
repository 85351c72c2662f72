/*
 * Shows the detector's diagnostic output in a list box. When the control loads, it subscribes to
 * the detector's onDiagnosticUpdate event and starts a diagnostic run. Each batch of lines that
 * arrives is appended on the UI thread, and the list then scrolls to the newest entry.
 */
using System.Windows;
using System.Windows.Controls;

namespace SAM1.Controls
{
    /// <summary>
    /// Interaction logic for DiagnosticControl.xaml
    /// </summary>
    public partial class DiagnosticControl : UserControl
    {
        public DiagnosticControl()
        {
            InitializeComponent();            
            this.Loaded += DiagnosticControl_Loaded;
        }

        private void DiagnosticControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removed first, so loading the control again does not add a second handler.
            Communication.SAM_Communication.Detector.onDiagnosticUpdate -=Detector_onDiagnosticUpdate;
            Communication.SAM_Communication.Detector.onDiagnosticUpdate +=Detector_onDiagnosticUpdate;
            Communication.SAM_Communication.Detector.RunDiagnostic();
        }

        private void Detector_onDiagnosticUpdate(string[] newInfo)
        {
            // List box changes are queued to the control's dispatcher, so they run on the UI
            // thread whichever thread raises the update.
            this.Dispatcher.BeginInvoke(() => 
            {
                for (int i = 0; i < newInfo.Length; i++)
                {
                    listBoxConsol.Items.Add(newInfo[i]);
                }
                listBoxConsol.ScrollIntoView(listBoxConsol.Items[listBoxConsol.Items.Count - 1]);
            });
        }
    }
}
