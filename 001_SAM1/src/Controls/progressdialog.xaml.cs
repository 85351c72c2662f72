using MahApps.Metro.Controls;
using SAM1.Properties;
using System.Windows;

namespace SAM1.Controls
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : MetroWindow
    {
        /// <summary>
        /// Only one progress window exists at a time, shared by all callers through the static
        /// methods.
        /// </summary>
        private static ProgressDialog _waitDialog;

        public ProgressDialog()
        {
            InitializeComponent();
            // The default owner is the main window. ShowProgressForm replaces it with the owner
            // passed in.
            this.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Wyświetla okno dialogowe postępu
        /// </summary>
        public static void ShowProgressForm(string text, Window owner = null)
        {
            if (_waitDialog == null)
            {
                _waitDialog = new ProgressDialog();
            }

            if (owner == null)
            {
                owner = (MainWindow)Application.Current.MainWindow;
            }

            _waitDialog.TextBox.Text = text;
            // A dialog still open for another owner gives that owner back first.
            if (_waitDialog.IsVisible && _waitDialog.Owner != owner)
                _waitDialog.Owner.IsEnabled = true;
            _waitDialog.Owner = owner;
            // Disables the owner instead of using ShowDialog, so Show returns at once and the
            // caller keeps running.
            owner.IsEnabled = false;

            if(owner is MainWindow mainWindow)
            {
                mainWindow.SetStyleShowDialog(true);
            }
            
            _waitDialog.Show();
        }

        /// <summary>
        /// Ustawia wartość Paska Progressu
        /// </summary>
        public static void SetProgressValue(int value)
        {
            if (_waitDialog != null)
            {
                _waitDialog.progressBar.Value = value;
            }

        }

        /// <summary>
        /// Ukrywa okno dialogowe postępu
        /// </summary>
        public static void CloseProgressForm()
        {
            if (_waitDialog != null)
            {
                // The owner is re-enabled before the dialog is closed, so focus can return to it.
                _waitDialog.Owner.IsEnabled = true;

                if(_waitDialog.Owner is MainWindow mainWindow)
                {
                    mainWindow.SetStyleShowDialog(false);
                }
                _waitDialog.Close();
                // The instance is dropped after closing, so the next show builds a new window with
                // its progress reset.
                _waitDialog = null;
            }
        }

    }
}
