/*
 * Hosts a print portal site inside a hybrid web view and exposes native printing functions to the
 * site's script. Before loading, it checks that the site root address is reachable. On failure it
 * hides the web view and shows a panel with a retry button. On success it loads the initial browse
 * address. When that first load finishes, it hides the loading dialog and, if the site has
 * automatic authentication enabled, injects a call that submits the stored credentials. Script
 * calls arrive through registered native functions, which return values directly. Registered
 * callbacks instead do their work in the background and answer by calling a named script function
 * on the main thread.
 */
using Seagull.Mobile.PrintPortal.Properties;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;
using Newtonsoft.Json;
using XLabs.Serialization;
using XLabs.Serialization.JsonNET;
using System.Net.Http;

namespace Seagull.Mobile.PrintPortal
{
	public partial class PrintPortalWebViewPage : ContentPage
	{
        /// <summary>
        /// Returned to the page script by the GetAppVersionNumber native function.
        /// </summary>
        private const int APP_VERSION_NUMBER = 2;

		private HybridWebView _webView;
        private StackLayout _loadFailureContainer;
        private IModalLoading _modalLoadingDialog;

        private PrintPortalSite _model;
            
        /// <summary>
        /// Set just before the initial address is assigned and cleared by the first LoadFinished,
        /// so only that first completion runs the post-load steps.
        /// </summary>
        private bool _onInitialLoad;
        /// <summary>
        /// Set once after the first successful load and never cleared, so later Try Again presses
        /// do nothing.
        /// </summary>
        private bool _didLoadSite;

        public PrintPortalWebViewPage(PrintPortalSite model)
		{
			InitializeComponent ();

            _model = model;

            // The global instance is fetched, so every page shares one loading dialog.
            _modalLoadingDialog = Xamarin.Forms.DependencyService.Get<IModalLoading>(DependencyFetchTarget.GlobalInstance);

            // Initialize UI

            InitializeWebView();
            Title = _model.DisplayName;
            ToolbarItems.Add(new ToolbarItem()
            {
                Icon = new Xamarin.Forms.FileImageSource()
                {
                    File = "toolbar_btbug.png"
                }
            });

            Label failedToLoadLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResources.SiteFailedToLoadMessage,
            };

            Button failedToLoadButton = new Button()
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResources.TryAgain,
                Margin = 5
            };
            failedToLoadButton.Clicked += ReloadSiteIfFailed;

            _loadFailureContainer = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
                Padding = 20,

                Children =
                {
                    failedToLoadLabel,
                    failedToLoadButton,
                }
            };

            // The web view and the failure panel share one column; LoadInitialURI makes exactly
            // one of them visible.
            Content = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                Children =
                {
                    _webView,
                    _loadFailureContainer,
                },
            };

            // LoadInitialURI is async void, so the constructor returns before site validation and
            // loading finish.
            this.LoadInitialURI();
		}

        private void WebViewLoadFinished(object sender, EventArgs e)
        {
            if(!_onInitialLoad)
            {
                return;
            }

            _onInitialLoad = false;
            _didLoadSite = true;
            // Detaching the handler as well keeps later in-page navigations from reaching this
            // method.
            _webView.LoadFinished = null;
           

            _modalLoadingDialog.Hide();

            if(_model.EnableAutomaticAuthentication)
            {
                // SerializeObject turns each value into a JSON literal, quoted and escaped. For
                // example, a password a"b becomes "a\"b", and null becomes null. Each value
                // therefore stays a single valid script argument.
                var username = JsonConvert.SerializeObject(_model.AuthenticationUsername);
                var password = JsonConvert.SerializeObject(_model.AuthenticationPassword);
                _webView.InjectJavaScript(string.Format("SubmitAuthentication({0},{1});", username, password));
            }
        }

        private void InitializeWebView()
        {
            _webView = new HybridWebView(new XLabs.Serialization.JsonNET.JsonSerializer())
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var clientPrintingSupport = new ClientPrintingSupport();
            var linkOSPrinterDiscoverer = new LinkOSPrinterDiscoverer();

            // Native functions answer synchronously with an array of return values. Callbacks
            // below return nothing and reply later through CallJsFunction.
            _webView.RegisterNativeFunction("GetAppVersionNumber", (string input) =>
            {
                return new object[] { APP_VERSION_NUMBER };
            });
            _webView.RegisterNativeFunction("GetClientPrinters", (string input) =>
            {
                return new object[] 
                { 
                    clientPrintingSupport.PrintersListToJsonString(Xamarin.Forms.DependencyService.Get<IBluetoothPrinting>(DependencyFetchTarget.GlobalInstance).GetPairedPrinters())
                };
            });
            _webView.RegisterNativeFunction("CreatePrintLicense", (string input) =>
            {
                return new object[]		// The method should return an array containing return values
                {
                    clientPrintingSupport.CreatePrintLicense(input)
                };
            });                        
            _webView.RegisterCallback("ClientPrint", (string input) =>
            {
                // The started Task finishes at its first await, and the print continues on its
                // own. The result is posted to the main thread because CallJsFunction works on the
                // web view.
                new Task(async () =>
                {
                    var results = await clientPrintingSupport.Print(input);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _webView.CallJsFunction("FirePrintCallback", results);
                    });
                }).Start();
            });
            _webView.RegisterCallback("GetLinkOSPrinters", (string input) =>
            {
                new Task(async () =>
                {
                    // Discovery is awaited off the UI thread, and the list is serialized before
                    // the result is marshalled back.
                    var printers = await linkOSPrinterDiscoverer.DiscoverPrinters();
                    var serializedPrinters = clientPrintingSupport.LinkOSPrintersListToJsonString(printers);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _webView.CallJsFunction("FireGetLinkOSPrintersCallback", serializedPrinters);
                    });
                }).Start();
            });
        }

        private async void LoadInitialURI()
        {
            _modalLoadingDialog.Show();
            // Both visibility flags are reset so a retry after a failure starts from the loading
            // state.
            _webView.IsVisible = true;
            _loadFailureContainer.IsVisible = false;

            var siteTestResult = await PrintPortalSite.ValidateSiteRootUri(_model.RootSiteURI);

            // Every test result other than Success is treated as a failure. The Uri is cleared so
            // the web view does not keep showing an earlier page.
            if(siteTestResult != PrintPortalSite.AddressTestResults.Success)
            {
                _modalLoadingDialog.Hide();
                _webView.Uri = null;
                _webView.IsVisible = false;
                _loadFailureContainer.IsVisible = true;
                return;
            }

            var initialBrowseUri = await _model.GetInitialBrowseURI();

            // The flag and handler are set before the Uri is assigned, so the first LoadFinished
            // from that navigation is the one treated as the initial load.
            _onInitialLoad = true;
            _webView.LoadFinished += WebViewLoadFinished;
            _webView.Uri = initialBrowseUri;
        }

        /// <summary>
        /// Wired to the Try Again button in the failure panel.
        /// </summary>
        public void ReloadSiteIfFailed(object sender, EventArgs e)
        {
            if(!_didLoadSite)
            {
                LoadInitialURI();
            }
        }
	}
}
