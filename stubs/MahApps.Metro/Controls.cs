// Stand-in for the MahApps.Metro package (not served here): only the members that SAM1 calls,
// with plain WPF looks from Themes/Generic.xaml.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window that shows its RightWindowCommands at the top right, above its content.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public WindowCommands RightWindowCommands
        {
            get { return (WindowCommands)GetValue(RightWindowCommandsProperty); }
            set { SetValue(RightWindowCommandsProperty, value); }
        }

        public Brush TitleForeground { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public bool IsCloseButtonEnabled { get; set; } = true;
        public bool ShowMinButton { get; set; } = true;
        public bool ShowMaxRestoreButton { get; set; } = true;
        public bool ShowDialogsOverTitleBar { get; set; } = true;
        public bool ShowIconOnTitleBar { get; set; } = true;
        public bool ShowSystemMenu { get; set; } = true;
        public bool ShowTitleBar { get; set; } = true;
    }

    /// <summary>
    /// Lays its buttons out in a row.
    /// </summary>
    public class WindowCommands : ItemsControl
    {
        static WindowCommands()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(typeof(WindowCommands)));
        }
    }

    /// <summary>
    /// A busy indicator: a progress bar that runs without end.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
        }
    }

    /// <summary>
    /// A text box for a number: Value follows the text (null when it is not a number), and the
    /// Up and Down keys add or take one.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        /// <summary>
        /// Set while the text sets Value, so that the text the user is typing stays as it is.
        /// </summary>
        private bool settingValueFromText;

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            if (!box.settingValueFromText)
            {
                box.Text = box.Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            settingValueFromText = true;
            Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed) ? parsed : (double?)null;
            settingValueFromText = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
