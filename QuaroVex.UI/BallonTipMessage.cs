using Hardcodet.Wpf.TaskbarNotification;

namespace QuaroVex.UI
{
    /// <summary>
    /// A balloon tip for the tray icon, sent on the MessageBus. MainWindow shows it when the
    /// stored Settings' EnableNotifications is on.
    /// </summary>
    public class BallonTipMessage
    {
        public BallonTipMessage(string title, string message, BalloonIcon icon)
        {
            Title = title;
            Message = message;
            Icon = icon;
        }

        public string Title { get; }
        public string Message { get; }
        public BalloonIcon Icon { get; }
    }
}
