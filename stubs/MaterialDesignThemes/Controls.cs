// Stand-in for the MaterialDesignThemes package (not served here): only the members that SAM1
// calls, with plain WPF looks from Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Update,
        Cog,
        Thermometer,
        WaterPercent,
        Ruler
    }

    /// <summary>
    /// The icon art is not drawn: a blank placeholder, 16 x 16 unless Width and Height are set.
    /// </summary>
    public class PackIcon : Control
    {
        public PackIcon()
        {
            Width = 16;
            Height = 16;
        }

        public PackIconKind Kind { get; set; }
    }

    /// <summary>
    /// Holds the content; while IsOpen, DialogContent is shown over it and the content takes no
    /// input.
    /// </summary>
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }
    }
}
