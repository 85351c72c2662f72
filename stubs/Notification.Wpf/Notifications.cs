// Stand-in for the Notification.Wpf package (not served here): only the members that SAM1 calls.
using System;
using System.Windows;
using System.Windows.Media;
using Notification.Wpf.Base;
using Notification.Wpf.Constants;

namespace Notification.Wpf
{
    public enum NotificationType
    {
        Information,
        Warning,
        Success,
        Notification
    }

    public enum NotificationTextTrimType
    {
        Normal,
        SymbolTrim
    }

    public class NotificationContent
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        /// <summary>
        /// The most lines the message takes; 0 for no limit.
        /// </summary>
        public int RowsCount { get; set; }
        public NotificationTextTrimType TrimType { get; set; } = NotificationConstants.DefaulTextTrimType;
        public bool CloseOnClick { get; set; } = true;
        public object Icon { get; set; }
        public TextContentSettings MessageTextSettings { get; set; } = NotificationConstants.MessageSettings;
        public Action LeftButtonAction { get; set; }
        public Action RightButtonAction { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }
    }
}

namespace Notification.Wpf.Base
{
    public class TextContentSettings
    {
        /// <summary>
        /// Null leaves the default font.
        /// </summary>
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 14;
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalTextAlignment { get; set; } = VerticalAlignment.Center;
        public double Opacity { get; set; } = 1;
    }
}

namespace Notification.Wpf.Constants
{
    using Notification.Wpf.Controls;

    /// <summary>
    /// Settings shared by every notification shown after they are set.
    /// </summary>
    public static class NotificationConstants
    {
        public static TextContentSettings MessageSettings { get; set; } = new TextContentSettings();
        public static double MaxWidth { get; set; } = double.PositiveInfinity;
        public static NotificationPosition MessagePosition { get; set; } = NotificationPosition.TopCenter;
        /// <summary>
        /// The background of Information notifications; a null brush leaves the default.
        /// </summary>
        public static Brush InformationBackgroundColor { get; set; }
        public static Brush DefaultBackgroundColor { get; set; }
        public static Brush DefaultForegroundColor { get; set; }
        public static NotificationTextTrimType DefaulTextTrimType { get; set; } = NotificationTextTrimType.Normal;
    }
}
