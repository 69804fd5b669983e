using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.OS;
using Xamarin.Forms.Platform.Android;
using XLabs.Forms.Controls;
using Xamarin.Forms;
using Java.Lang;

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Sends the WebView's openFileChooser call on to a callback given by the activity.
    /// </summary>
    public class PrintPortalChromeClient : HybridWebViewRenderer.ChromeClient
    {
        Action<IValueCallback, Java.Lang.String, Java.Lang.String> _callback;

        public PrintPortalChromeClient(Action<IValueCallback, Java.Lang.String, Java.Lang.String> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Export lets the WebView call this method by its Java name.
        /// </summary>
        [Java.Interop.Export("openFileChooser")]
        public void openFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
        {            
           _callback(uploadMsg, acceptType, capture);
        }
    }

    /// <summary>
    /// Android main activity
    /// </summary>
    [Activity(Label = "BarTender Print Portal", Icon = "@drawable/icon", Theme = "@style/SeagullTheme", 
              ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation,
              MainLauncher = true)]
	public class MainActivity : FormsAppCompatActivity
	{
        /// <summary>
        /// The pending WebView upload callback; it must get exactly one value, null when cancelled.
        /// </summary>
        IValueCallback _uploadMessageCallback;
        
        static readonly int FILECHOOSER_RESULTCODE = 1;

        /// <summary>
        /// Request code for the location request started by AndroidLinkOSPrinterDiscovery.
        /// </summary>
        public const int ID_PERMISSIONREQUEST_LOCATION = 0;

        static readonly string[] LOCATION_PERMISSIONS = new string[]
        {
            "android.permission.ACCESS_COARSE_LOCATION",
            "android.permission.ACCESS_FINE_LOCATION"
        };

        /// <summary>
        /// Set in OnCreate; other classes use it as the activity for permission requests.
        /// </summary>
        public static Activity CurrentInstance { get; private set; }

		protected override void OnCreate(Bundle bundle)
		{
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabs;

            // Assigned before base.OnCreate so it is ready before the app loads.
            CurrentInstance = this;

			base.OnCreate(bundle);

            // Registered before LoadApplication so the first web view already gets this chrome
            // client.
            HybridWebViewRenderer.GetWebChromeClientDelegate = (r) => {
                return new PrintPortalChromeClient((uploadMsg, acceptType, capture) =>
                {
                    // let the user pick an image from media storage
                    _uploadMessageCallback = uploadMsg;
                    Intent i = new Intent(Intent.ActionGetContent);
                    i.AddCategory(Intent.CategoryOpenable);
                    i.SetType("image/*");
                    StartActivityForResult(Intent.CreateChooser(i, Seagull.Mobile.PrintPortal.Properties.AppResources.SelectImage), FILECHOOSER_RESULTCODE);
                });
            };

#if DEBUG
            // API 19 is the first level where WebView remote debugging is available. Release builds
            // leave it off, so no debug connection reaches the site's pages.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif

            Xamarin.Forms.Forms.Init(this, bundle);

			LoadApplication(new App());
		}

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == ID_PERMISSIONREQUEST_LOCATION)
            {
                // Only the first result is checked, which covers the single permission requested.
                if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
                {
                    AndroidLinkOSPrinterDiscovery discoverer = new AndroidLinkOSPrinterDiscovery();
                    // Discovery restarts with the handler saved when permission was first
                    // requested.
                    discoverer.FindBluetoothPrinters(AndroidLinkOSPrinterDiscovery.CurrentHandler);
                }
            }
        }


        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            // With no pending upload, every activity result is ignored.
            if (_uploadMessageCallback == null) {
                return;
            }

            if (requestCode == FILECHOOSER_RESULTCODE)
            {
                // A cancelled pick or missing intent sends null, so the page's upload finishes
                // instead of waiting forever.
                Java.Lang.Object result = intent == null || resultCode != Result.Ok ? null : intent.Data;
                _uploadMessageCallback.OnReceiveValue(result);
                // Cleared so each callback gets exactly one value.
                _uploadMessageCallback = null;
            }
        }

        /// <summary>
        /// Finds the web view on the current screen
        /// </summary>
        /// <returns>The web view.</returns>
        /// <param name="viewGroup">View group.</param>
        private Android.Webkit.WebView FindWebView(ViewGroup viewGroup)
        {
            // Depth-first search; returns the first WebView found, or null.
            Android.Webkit.WebView retVal = null;

            for (int i = 0; i < viewGroup.ChildCount; i++)
            {
                var view = viewGroup.GetChildAt(i);
                if (view is Android.Webkit.WebView)
                {
                    retVal = view as Android.Webkit.WebView;
                    break;
                }

                if (view is ViewGroup)
                {
                    retVal = this.FindWebView(view as ViewGroup);
                    if (retVal != null)
                    {
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Back button pressed.  Use webview's integration to push previous
        /// state or close the app
        /// </summary>
        public override void OnBackPressed()
        {
            // Back first moves back through the web view's history, and leaves the activity only
            // when there is nothing to go back to.
            var content = (ViewGroup) this.FindViewById(Android.Resource.Id.Content);
            Android.Webkit.WebView webView = this.FindWebView(content);
            if (webView != null)
            {
                if (webView.CanGoBack())
                {
                    webView.GoBack();
                    return;
                }
            }

            base.OnBackPressed();
        }
	}
}
