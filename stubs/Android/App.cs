// Stand-in for the Android framework classes the Droid files call (Android.App, Android.Content, Android.OS, Android.Util,
// Android.Support.V4, Android.Manifest, Android.Resource), with Android's constant values. What the system would show
// (dialogs, notifications, permission prompts, pickers) is recorded in PhoneState for the device stand-in to print.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }

    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Content = 16908290;
        }
    }
}

namespace Android.App
{
    /// <summary>
    /// The phone's side: what the device file set up, and what the system currently shows.
    /// </summary>
    public static class PhoneState
    {
        public static string DataDirectory { get; set; }
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();
        /// <summary>USB devices attached: name and the host:port of the printer behind each.</summary>
        public static List<KeyValuePair<string, string>> Usb { get; } = new List<KeyValuePair<string, string>>();

        public static ProgressDialog Dialog { get; set; }
        public static ConcurrentDictionary<int, string> Notifications { get; } = new ConcurrentDictionary<int, string>();
        public static PermissionRequest PendingPermissions { get; set; }
        public static ActivityRequest PendingActivity { get; set; }
        /// <summary>One-time events for the screen, such as the JavaScript the app runs in a page.</summary>
        public static ConcurrentQueue<string> Events { get; } = new ConcurrentQueue<string>();
        /// <summary>Work the system is still doing, such as page loads.</summary>
        public static int Busy;
    }

    public sealed class PermissionRequest
    {
        public PermissionRequest(Activity activity, string[] permissions, int requestCode)
        {
            Activity = activity;
            Permissions = permissions;
            RequestCode = requestCode;
        }

        public Activity Activity { get; }
        public string[] Permissions { get; }
        public int RequestCode { get; }
    }

    public sealed class ActivityRequest
    {
        public ActivityRequest(Activity activity, Intent intent, int requestCode)
        {
            Activity = activity;
            Intent = intent;
            RequestCode = requestCode;
        }

        public Activity Activity { get; }
        public Intent Intent { get; }
        public int RequestCode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Activity : Context
    {
        private readonly FrameLayout _content = new FrameLayout { Id = Android.Resource.Id.Content };

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            // This stub only sets the flag. On Android, Finish also closes the activity and runs
            // its pause, stop and destroy callbacks.
            IsFinishing = true;
        }

        public View FindViewById(int id)
        {
            // Only the content frame's id finds a view here, and any other id gives null. Android
            // searches the whole view hierarchy.
            return _content.Id == id ? _content : null;
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // This stub only records the request in PhoneState.PendingActivity. Android starts the
            // activity and later delivers its result.
            PhoneState.PendingActivity = new ActivityRequest(this, intent, requestCode);
        }

        // The system's entry points into the activity.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class ProgressDialog : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Message { get; private set; }

        public static ProgressDialog Show(Context context, string title, string message)
        {
            var dialog = new ProgressDialog { Title = title, Message = message };
            PhoneState.Dialog = dialog;
            return dialog;
        }

        public void Hide()
        {
            if (PhoneState.Dialog == this)
            {
                PhoneState.Dialog = null;
            }
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Text { get; private set; }

        public class Builder : Java.Lang.Object
        {
            private readonly Notification _notification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                // The icon is ignored in this stub. Android sets it as the notification's small
                // icon.
                return this;
            }

            public Notification Build()
            {
                return _notification;
            }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void Notify(int id, Notification notification)
        {
            PhoneState.Notifications[id] = notification.Title + ": " + notification.Text;
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        private static readonly Android.App.NotificationManager NotificationManager = new Android.App.NotificationManager();

        public Java.Lang.Object GetSystemService(string name)
        {
            // Only the notification service is known here, and any other name gives null. Android
            // returns the matching system service.
            return name == NotificationService ? NotificationManager : null;
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public string Type { get; private set; }
        public string Title { get; private set; }
        public Intent Target { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public Android.Net.Uri Data { get; set; }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser) { Target = target, Title = title };
        }

        public override string ToString()
        {
            return Target != null
                ? string.Format("chooser \"{0}\" for {1}", Title, Target)
                : string.Format("{0} {1} [{2}]", Action, Type, string.Join(",", Categories));
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _value;

        private Uri(string value)
        {
            _value = value;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return _value;
        }
    }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Kitkat = 19,
        P = 28
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API level 28 in this stub. Android reports the level of the system it runs
            /// on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Preferences
{
    /// <summary>
    /// Present so that the namespace the Droid files import exists; nothing calls it.
    /// </summary>
    public static class PreferenceManager
    {
    }
}

namespace Android.Util
{
    /// <summary>
    /// Android's log, written to standard error as "I/TAG: message".
    /// </summary>
    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        private static int Write(string level, string tag, string msg)
        {
            Console.Error.WriteLine("{0}/{1}: {2}", level, tag, msg);
            // Always 0 here. Android's Log methods return the number of bytes written.
            return 0;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            lock (Android.App.PhoneState.GrantedPermissions)
            {
                return Android.App.PhoneState.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            // This stub only records the request. Android shows the permission prompt and later
            // calls OnRequestPermissionsResult with the answers.
            Android.App.PhoneState.PendingPermissions = new Android.App.PermissionRequest(activity, permissions, requestCode);
        }
    }
}
