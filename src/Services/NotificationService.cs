/*
 * Shows two-line Windows app notifications (title, then message), registering the process with the
 * notification manager once before the first show.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace RalleZa.Services;

public class NotificationService
{
    /// <summary>
    /// Static, so one registration covers every instance in the process.
    /// </summary>
    private static bool _registered;

    public static void EnsureRegistered()
    {
        if (_registered) return;
        AppNotificationManager.Default.Register();
        // Set only after Register returns, so a failed registration is tried again on the next
        // Show.
        _registered = true;
    }

    public void Show(string title, string message)
    {
        try
        {
            EnsureRegistered();
            var notification = new AppNotificationBuilder()
                .AddText(title)
                .AddText(message)
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch { /* swallow if notifications not supported */ }
    }
}
