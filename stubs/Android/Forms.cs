// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init, FormsAppCompatActivity and
// renderer creation. The main thread is the SynchronizationContext that Forms.Init is called on; Application.Properties
// are kept in a JSON file under PhoneState.DataDirectory; alerts are kept for the device stand-in to show and answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new AndroidPlatformServices(SynchronizationContext.Current);
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesDeserializer>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        private sealed class PropertiesDeserializer : IDeserializer
        {
            private static string FilePath => Path.Combine(PhoneState.DataDirectory, "PropertyStore.json");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                IDictionary<string, object> properties = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, object>();
                return Task.FromResult(properties);
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                Directory.CreateDirectory(PhoneState.DataDirectory);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(properties));
                return Task.CompletedTask;
            }
        }

        private sealed class AndroidPlatformServices : IPlatformServices
        {
            private static readonly HttpClient Http = new HttpClient();
            private readonly SynchronizationContext _mainThread;

            public AndroidPlatformServices(SynchronizationContext mainThread)
            {
                _mainThread = mainThread;
            }

            public bool IsInvokeRequired => SynchronizationContext.Current != _mainThread;
            /// <summary>
            /// Always light in this stub. Android follows the system's dark or light setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action)
            {
                _mainThread.Post(_ => action(), null);
            }

            public Ticker CreateTicker()
            {
                return new MainThreadTicker();
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input)
            {
                return GetMD5Hash(input);
            }

            public string GetMD5Hash(string input)
            {
                return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 18;
                    case NamedSize.Large: return 22;
                    default: return 16;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                return Http.GetStreamAsync(uri, cancellationToken);
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                // This stub throws. The Xamarin.Forms Android platform returns the app's isolated
                // storage.
                throw new NotSupportedException();
            }

            public void OpenUriAction(Uri uri)
            {
                // The URI is only queued as an event for the screen. Android opens it in another
                // app.
                PhoneState.Events.Enqueue("open: " + uri);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => BeginInvokeOnMainThread(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }), null, interval, interval);
            }

            public void QuitApplication()
            {
            }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                // Every native view measures as its width constraint by 40 here, whatever its
                // content. Android measures the real view.
                return new SizeRequest(new Size(widthConstraint, 40));
            }

            private sealed class MainThreadTicker : Ticker
            {
                private Timer _timer;

                protected override void EnableTimer()
                {
                    _timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals(16)), null, 16, 16);
                }

                protected override void DisableTimer()
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        global::Android.Views.View View { get; }
        void SetElement(VisualElement element);
    }

    public static class Platform
    {
        private static readonly Dictionary<VisualElement, IVisualElementRenderer> Renderers = new Dictionary<VisualElement, IVisualElementRenderer>();

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            return Renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        internal static IVisualElementRenderer CreateRenderer(VisualElement element)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element);
            if (renderer != null)
            {
                Renderers[element] = renderer;
                renderer.SetElement(element);
            }
            return renderer;
        }

        internal static IVisualElementRenderer RemoveRenderer(VisualElement element)
        {
            if (Renderers.Remove(element, out var renderer))
            {
                renderer.Dispose();
            }
            return renderer;
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        private Application _application;
        private ViewGroup _content;
        private bool _started;

        public static int ToolbarResource { get; set; }
        public static int TabLayoutResource { get; set; }

        /// <summary>
        /// The alert a page asked for and the user has not answered yet.
        /// </summary>
        public AlertArguments CurrentAlert { get; private set; }

        public void AnswerAlert(bool accept)
        {
            var alert = CurrentAlert;
            CurrentAlert = null;
            alert?.SetResult(accept);
        }

        protected void LoadApplication(Application application)
        {
            _application = application;
            _content = (ViewGroup)FindViewById(global::Android.Resource.Id.Content);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => CurrentAlert = args);
            application.ModalPushed += (sender, e) => Attach(e.Modal);
            application.DescendantAdded += (sender, e) => Attach(e.Element);
            application.DescendantRemoved += (sender, e) => Detach(e.Element);
            Attach(application.MainPage);
        }

        protected override void OnStart()
        {
            if (!_started)
            {
                _started = true;
                _application?.SendStart();
            }
        }

        protected override void OnResume()
        {
            if (_application != null && _started)
            {
                _application.SendResume();
            }
        }

        protected override void OnPause()
        {
            _application?.SendSleep();
        }

        /// <summary>
        /// The back key closes the top modal page first, as Xamarin.Forms does; with none, the activity finishes.
        /// </summary>
        public override void OnBackPressed()
        {
            var modalStack = _application?.MainPage?.Navigation.ModalStack;
            if (modalStack != null && modalStack.Count > 0)
            {
                if (!modalStack[modalStack.Count - 1].SendBackButtonPressed())
                {
                    _application.MainPage.Navigation.PopModalAsync();
                }
                return;
            }
            base.OnBackPressed();
        }

        /// <summary>
        /// Puts an element and everything under it on the platform: pages may show alerts, and elements with a registered
        /// renderer get one whose view goes under the content view.
        /// </summary>
        private void Attach(Element element)
        {
            if (element is Page page)
            {
                page.IsPlatformEnabled = true;
            }
            if (element is VisualElement visual && Platform.GetRenderer(visual) == null)
            {
                var renderer = Platform.CreateRenderer(visual);
                if (renderer != null)
                {
                    _content.AddView(renderer.View);
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Attach(child);
            }
        }

        private void Detach(Element element)
        {
            if (element is VisualElement visual)
            {
                var renderer = Platform.RemoveRenderer(visual);
                if (renderer != null)
                {
                    _content.RemoveView(renderer.View);
                }
            }
        }
    }
}
