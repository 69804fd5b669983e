/*
 * Shows a system notification with a given title and message, built with Notification.Builder on
 * the application context and posted through the NotificationManager.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using R = Seagull.Mobile.PrintPortal.Droid.Resource;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidNotification))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Implements notifications on Android
    /// </summary>
    public class AndroidNotification : INotification
    {
        /// <summary>
        /// Uses the application context rather than an activity, so it works without a reference to
        /// the current screen.
        /// </summary>
        public void DisplayNotification(string title, string message)
        {
            // Every notification uses id 0, so each new one replaces the one shown before.
            Notification.Builder builder = new Notification.Builder(Application.Context);
            builder.SetContentTitle(title);
            builder.SetContentText(message);
            // The small icon is required, since Android will not post a notification without one.
            builder.SetSmallIcon(R.Drawable.icon);

            Notification noti = builder.Build();
            (Application.Context.GetSystemService(Context.NotificationService) as NotificationManager).Notify(0, noti);
        }
    }
}
