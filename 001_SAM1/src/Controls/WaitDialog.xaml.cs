/*
 * Shows one shared, modeless wait window over an owner window and disables that owner until the
 * window closes. Calls to ShowWaitForm are paired with CloseWaitForm, which re-enables the last
 * owner and drops the instance so the next show builds a new window.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace SAM1.Controls
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class WaitDialog
    {
        private static WaitDialog _waitDialog;

        public WaitDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        public static void ShowWaitForm(string text, Window owner = null)
        {
            if (_waitDialog == null)
            {
                _waitDialog = new WaitDialog();
            }

            if (owner == null)
            {
                owner = (MainWindow)Application.Current.MainWindow;
            }

            _waitDialog.TextBox.Text = text;
            // When the visible window moves to a new owner, the previous owner is re-enabled here,
            // since CloseWaitForm only re-enables the last one.
            if (_waitDialog.IsVisible && _waitDialog.Owner != owner) _waitDialog.Owner.IsEnabled = true;
            _waitDialog.Owner = owner;

            owner.IsEnabled = false;
            if (owner is MainWindow mainWindow) mainWindow.SetStyleShowDialog(true);
            _waitDialog.Show();
        }

        public static void CloseWaitForm()
        {
            if (_waitDialog != null)
            {
                _waitDialog.Owner.IsEnabled = true;

                if (_waitDialog.Owner is MainWindow mainWindow)
                    mainWindow.SetStyleShowDialog(false);
                _waitDialog.Close();

                _waitDialog = null;
            }
        }
    }
}
