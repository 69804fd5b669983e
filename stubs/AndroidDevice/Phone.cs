// The phone stand-in: reads the device file, starts the app's launcher activity as Android does, shows the screen as text
// and takes touches as typed commands. Everything the app does runs on one main thread (MainThread).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XLabs.Forms.Controls;

namespace AndroidDevice
{
    /// <summary>
    /// Drives the app as a text-mode phone. Start loads the device JSON into PhoneState and the
    /// Bluetooth adapter, then creates, starts and resumes the launcher activity on the main
    /// thread. Run carries out one typed command there, except wait, which sleeps on the caller's
    /// thread; Quit pauses and stops the activity. After each step Settle waits, for up to 20
    /// seconds, until the main thread has been idle for 500 ms with no loading dialog or page
    /// fetch. Screen then renders the front page, alerts, dialogs, notifications, pending requests
    /// and queued events as text.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        private const int SettleMilliseconds = 500;
        private const int SettleLimitMilliseconds = 20000;

        private readonly string _deviceFile;
        private readonly MainThread _main = new MainThread();
        private FormsAppCompatActivity _activity;

        public Phone(string deviceFile)
        {
            _deviceFile = Path.GetFullPath(deviceFile);
        }

        /// <summary>
        /// True once the activity has finished (the back key left the app).
        /// </summary>
        public bool Finished => _activity != null && _activity.IsFinishing;

        public string Start()
        {
            var device = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(_deviceFile),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } });
            PhoneState.DataDirectory = Path.Combine(Path.GetDirectoryName(_deviceFile), device.DataDirectory ?? "data");
            Environment.SetEnvironmentVariable("LINKOS_NETWORK", string.Join(",", device.Network ?? new List<string>()));
            PhoneState.GrantedPermissions.Clear();
            PhoneState.GrantedPermissions.UnionWith(device.GrantedPermissions ?? new List<string>());
            PhoneState.Usb.Clear();
            PhoneState.Usb.AddRange((device.Usb ?? new List<UsbEntry>()).Select(u => new KeyValuePair<string, string>(u.Name, u.Endpoint)));
            var bluetooth = device.Bluetooth;
            BluetoothAdapter.DefaultAdapter = bluetooth == null || !bluetooth.Present ? null : new BluetoothAdapter(bluetooth.Enabled,
                (bluetooth.Devices ?? new List<BluetoothEntry>()).Select(d => new BluetoothDevice(d.Name, d.Address,
                    new BluetoothClass(d.MajorClass, d.DeviceClass), d.Endpoint)).ToList());
            PhoneState.Dialog = null;
            PhoneState.Notifications.Clear();
            PhoneState.PendingPermissions = null;
            PhoneState.PendingActivity = null;
            PhoneState.Events.Clear();

            _main.Invoke(() =>
            {
                _activity = (FormsAppCompatActivity)Activator.CreateInstance(FindLauncherActivity());
                _activity.PerformCreate(null);
                _activity.PerformStart();
                _activity.PerformResume();
            });
            Settle();
            return Screen();
        }

        /// <summary>
        /// Carries out one command and returns the screen after it.
        /// </summary>
        public string Run(string command)
        {
            string[] words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string message = null;
            try
            {
                string verb = words.Length > 0 ? words[0] : string.Empty;
                if (verb == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                }
                else
                {
                    _main.Invoke(() => message = Execute(verb, words.Skip(1).ToArray(), command.Trim()));
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            Settle();
            string screen = Screen();
            return message == null ? screen : "? " + message + Environment.NewLine + screen;
        }

        /// <summary>
        /// The app is paused (it sleeps and its properties are saved) and stopped.
        /// </summary>
        public void Quit()
        {
            _main.Invoke(() =>
            {
                _activity.PerformPause();
                _activity.PerformStop();
            });
            Settle();
        }

        public void Dispose()
        {
            _main.Dispose();
        }

        /// <summary>
        /// The launcher is taken from the first type marked MainLauncher in the loaded DLLs that
        /// reference the Android assembly, whereas Android picks it from the manifest's main
        /// launcher intent filter.
        /// </summary>
        private static Type FindLauncherActivity()
        {
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(path);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(Activity).Assembly.GetName().Name))
                {
                    continue;
                }
                var launcher = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (launcher != null)
                {
                    return launcher;
                }
            }
            throw new InvalidOperationException("No activity is marked MainLauncher.");
        }

        /// <summary>
        /// Runs queued work until none is left for half a second, and while the app shows its loading dialog or a page loads.
        /// </summary>
        private void Settle()
        {
            var limit = Environment.TickCount64 + SettleLimitMilliseconds;
            while (Environment.TickCount64 < limit &&
                (_main.IdleMilliseconds < SettleMilliseconds || PhoneState.Dialog != null || Volatile.Read(ref PhoneState.Busy) > 0))
            {
                Thread.Sleep(20);
            }
        }

        private string Execute(string verb, string[] args, string command)
        {
            string target = args.Length > 0 ? args[0] : string.Empty;
            switch (verb)
            {
                case "tap":
                    return Tap(command.Substring(4).Trim());
                case "type":
                    Find<Entry>(target).Text = args.Length > 1 ? args[1] : string.Empty;
                    return null;
                case "toggle":
                    var toggle = Find<Switch>(target);
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case "pick":
                    Find<Picker>(target).SelectedIndex = int.Parse(args[1]);
                    return null;
                case "menu":
                    ((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).IsPresented = true;
                    return null;
                case "back":
                    _activity.OnBackPressed();
                    return _activity.IsFinishing ? "the activity finished" : null;
                case "call":
                    WebView().PageCall(target, args.Length > 1 ? args[1] : string.Empty);
                    return null;
                case "upload":
                    WebView().ClickFileInput();
                    return null;
                case "choose":
                    return Choose(command.Substring(6).Trim());
                case "grant":
                case "deny":
                    var request = PhoneState.PendingPermissions ?? throw new InvalidOperationException("no permission is asked for");
                    PhoneState.PendingPermissions = null;
                    if (verb == "grant")
                    {
                        lock (PhoneState.GrantedPermissions)
                        {
                            PhoneState.GrantedPermissions.UnionWith(request.Permissions);
                        }
                    }
                    request.Activity.OnRequestPermissionsResult(request.RequestCode, request.Permissions,
                        request.Permissions.Select(p => verb == "grant" ? Permission.Granted : Permission.Denied).ToArray());
                    return null;
                default:
                    return "unknown command: " + command;
            }
        }

        private string Tap(string name)
        {
            if (_activity.CurrentAlert != null)
            {
                var alert = _activity.CurrentAlert;
                if (name != alert.Accept && name != alert.Cancel)
                {
                    return "the alert is open";
                }
                _activity.AnswerAlert(name == alert.Accept);
                return null;
            }
            var page = FrontPage();
            var item = page.ToolbarItems.FirstOrDefault(t => t.Text == name || (t.IconImageSource as FileImageSource)?.File == name);
            if (item != null)
            {
                ((IMenuItemController)item).Activate();
                return null;
            }
            var names = Names(page);
            foreach (var element in Visible(page))
            {
                if (element is Button button && (button.Text == name || names.GetValueOrDefault(button) == name))
                {
                    if (!button.IsEnabled)
                    {
                        return name + " is disabled";
                    }
                    ((IButtonController)button).SendClicked();
                    return null;
                }
                if (element is ListView list)
                {
                    foreach (var listItem in Items(list))
                    {
                        if (CellText(list, listItem).Split(" | ")[0] == name)
                        {
                            list.SelectedItem = listItem;
                            return null;
                        }
                    }
                }
            }
            var web = FindWebView((ViewGroup)_activity.FindViewById(Android.Resource.Id.Content));
            var link = web?.Links.FirstOrDefault(l => l.Key == name);
            if (link?.Value != null)
            {
                web.LoadUrl(link.Value.Value);
                return null;
            }
            return "nothing to tap named " + name;
        }

        private string Choose(string choice)
        {
            var request = PhoneState.PendingActivity ?? throw new InvalidOperationException("no picker is open");
            PhoneState.PendingActivity = null;
            if (choice == "cancel")
            {
                request.Activity.DispatchActivityResult(request.RequestCode, Result.Canceled, null);
            }
            else
            {
                var data = new Intent(Intent.ActionGetContent) { Data = Android.Net.Uri.Parse(new Uri(Path.GetFullPath(choice)).AbsoluteUri) };
                request.Activity.DispatchActivityResult(request.RequestCode, Result.Ok, data);
            }
            return null;
        }

        private T Find<T>(string name) where T : Element
        {
            var page = FrontPage();
            var names = Names(page);
            return Visible(page).OfType<T>().FirstOrDefault(e => names.GetValueOrDefault(e) == name)
                ?? throw new InvalidOperationException(string.Format("no {0} named {1}", typeof(T).Name.ToLowerInvariant(), name));
        }

        private Android.Webkit.WebView WebView()
        {
            return FindWebView((ViewGroup)_activity.FindViewById(Android.Resource.Id.Content))
                ?? throw new InvalidOperationException("no page is loaded");
        }

        private static Android.Webkit.WebView FindWebView(ViewGroup group)
        {
            for (int i = 0; i < group.ChildCount; i++)
            {
                var found = group.GetChildAt(i) as Android.Webkit.WebView ?? (group.GetChildAt(i) is ViewGroup child ? FindWebView(child) : null);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The top modal page's current page, else the open menu, else the detail page's current page.
        /// </summary>
        private static Page FrontPage()
        {
            var main = Xamarin.Forms.Application.Current.MainPage;
            var page = main.Navigation.ModalStack.LastOrDefault()
                ?? (main is FlyoutPage root ? (root.IsPresented ? root.Flyout : root.Detail) : main);
            while (page is NavigationPage navigation)
            {
                page = navigation.CurrentPage;
            }
            return page;
        }

        /// <summary>
        /// The x:Name of each named view of a XAML page, read from the fields the XAML compiler generates.
        /// </summary>
        private static Dictionary<Element, string> Names(Page page)
        {
            return page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) != null)
                .GroupBy(f => (Element)f.GetValue(page))
                .ToDictionary(g => g.Key, g => g.First().Name);
        }

        private static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            if (element is ListView)
            {
                yield break;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                foreach (var descendant in Visible(child))
                {
                    yield return descendant;
                }
            }
        }

        private static IEnumerable<object> Items(ListView list)
        {
            return (list.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
        }

        private static string CellText(ListView list, object item)
        {
            if (list.ItemTemplate?.CreateContent() is Cell cell)
            {
                cell.BindingContext = item;
                if (cell is TextCell text)
                {
                    return string.IsNullOrEmpty(text.Detail) ? text.Text : text.Text + " | " + text.Detail;
                }
                if (cell is ImageCell image)
                {
                    return image.Text + " | " + (image.ImageSource as FileImageSource)?.File;
                }
            }
            return item?.ToString();
        }

        private string Screen()
        {
            var screen = new StringBuilder();
            _main.Invoke(() =>
            {
                var page = FrontPage();
                var names = Names(page);
                screen.AppendLine("== " + page.Title + " ==");
                if (page.ToolbarItems.Count > 0)
                {
                    screen.AppendLine("toolbar: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text ?? (t.IconImageSource as FileImageSource)?.File)));
                }
                foreach (var element in Visible(page))
                {
                    string name = names.TryGetValue(element, out var n) ? n + " " : string.Empty;
                    switch (element)
                    {
                        case Label label when !string.IsNullOrEmpty(label.Text):
                            screen.AppendLine("label " + name + "\"" + label.Text + "\"");
                            break;
                        case Entry entry:
                            screen.AppendLine("entry " + name + "\"" + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "\"" + (entry.IsEnabled ? string.Empty : " (disabled)"));
                            break;
                        case Button button:
                            screen.AppendLine("button " + name + "[" + button.Text + "]" + (button.IsEnabled ? string.Empty : " (disabled)"));
                            break;
                        case Switch toggle:
                            screen.AppendLine("switch " + name + (toggle.IsToggled ? "on" : "off"));
                            break;
                        case Picker picker:
                            screen.AppendLine("picker " + name + "[" + string.Join(", ", picker.Items) + "] selected: " + picker.SelectedItem + (picker.IsEnabled ? string.Empty : " (disabled)"));
                            break;
                        case ListView list:
                            screen.AppendLine("list " + name.Trim());
                            foreach (var item in Items(list))
                            {
                                screen.AppendLine("  - " + CellText(list, item) + (item == list.SelectedItem ? " (selected)" : string.Empty));
                            }
                            break;
                        case HybridWebView web:
                            var control = (Platform.GetRenderer(web) as HybridWebViewRenderer)?.Control;
                            screen.AppendLine(control?.Url == null ? "web: (nothing loaded)" : string.Format("web: {0} [{1}] \"{2}\"", control.Url, control.Status, control.Title));
                            foreach (var link in control?.Links ?? Enumerable.Empty<KeyValuePair<string, string>>())
                            {
                                screen.AppendLine("  link [" + link.Key + "]");
                            }
                            break;
                    }
                }
                if (_activity.CurrentAlert is var alert && alert != null)
                {
                    screen.AppendLine(string.Format("alert: {0}: {1} [{2}]{3}", alert.Title, alert.Message, alert.Accept ?? alert.Cancel, alert.Accept != null && alert.Cancel != null ? " [" + alert.Cancel + "]" : string.Empty));
                }
            });
            if (PhoneState.Dialog is var dialog && dialog != null)
            {
                screen.AppendLine("loading dialog: " + dialog.Title + " - " + dialog.Message);
            }
            foreach (var notification in PhoneState.Notifications.OrderBy(n => n.Key))
            {
                screen.AppendLine("notification: " + notification.Value);
            }
            if (PhoneState.PendingPermissions is var permissions && permissions != null)
            {
                screen.AppendLine("permission asked: " + string.Join(", ", permissions.Permissions) + " (grant/deny)");
            }
            if (PhoneState.PendingActivity is var pending && pending != null)
            {
                screen.AppendLine("picker open: " + pending.Intent + " (choose PATH|cancel)");
            }
            while (PhoneState.Events.TryDequeue(out var line))
            {
                screen.AppendLine(line);
            }
            return screen.ToString().TrimEnd();
        }

        private sealed class DeviceFile
        {
            public string DataDirectory { get; set; }
            public BluetoothFile Bluetooth { get; set; }
            public List<string> Network { get; set; }
            public List<UsbEntry> Usb { get; set; }
            public List<string> GrantedPermissions { get; set; }
        }

        private sealed class BluetoothFile
        {
            public bool Present { get; set; }
            public bool Enabled { get; set; }
            public List<BluetoothEntry> Devices { get; set; }
        }

        private sealed class BluetoothEntry
        {
            public string Name { get; set; }
            public string Address { get; set; }
            public MajorDeviceClass MajorClass { get; set; }
            public DeviceClass DeviceClass { get; set; }
            public string Endpoint { get; set; }
        }

        private sealed class UsbEntry
        {
            public string Name { get; set; }
            public string Endpoint { get; set; }
        }
    }
}
