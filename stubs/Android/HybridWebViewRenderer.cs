// Stand-in for the Android renderer of XLabs' HybridWebView: shows the element in an Android WebView, loads its Uri,
// raises LoadFinished after each load, runs injected JavaScript, and hands the page's native calls to the functions and
// callbacks the element registered (a function's answer goes back to the page as NativeFuncCallback(name, result)).
using System;
using System.ComponentModel;
using Android.Views;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XLabs.Forms.Controls;
using WebView = Android.Webkit.WebView;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]

namespace XLabs.Forms.Controls
{
    public class HybridWebViewRenderer : ViewGroup, IVisualElementRenderer
    {
        /// <summary>
        /// Lets the app supply its own chrome client for each renderer.
        /// </summary>
        public static Func<HybridWebViewRenderer, ChromeClient> GetWebChromeClientDelegate;

        public HybridWebView Element { get; private set; }
        public WebView Control { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;
        Android.Views.View IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            Element = (HybridWebView)element;
            Control = new WebView();
            Control.SetWebChromeClient(GetWebChromeClientDelegate != null ? GetWebChromeClientDelegate(this) : new ChromeClient());
            Control.SetWebViewClient(new Client(this));
            Control.PageCall = OnPageCall;
            AddView(Control);
            Element.JavaScriptLoadRequested += OnJavaScriptLoadRequested;
            Element.PropertyChanged += OnElementPropertyChanged;
            LoadUri();
        }

        /// <summary>
        /// In this stub Dispose only removes the two handlers SetElement attached, leaving the
        /// WebView in place and undisposed, whereas Xamarin.Forms' ViewRenderer, from which the
        /// XLabs renderer derives, also disposes its native control when disposed.
        /// </summary>
        public void Dispose()
        {
            Element.JavaScriptLoadRequested -= OnJavaScriptLoadRequested;
            Element.PropertyChanged -= OnElementPropertyChanged;
        }

        private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == HybridWebView.UriProperty.PropertyName)
            {
                LoadUri();
            }
        }

        private void LoadUri()
        {
            if (Element.Uri != null)
            {
                Control.LoadUrl(Element.Uri.AbsoluteUri);
            }
        }

        private void OnJavaScriptLoadRequested(object sender, string script)
        {
            Control.EvaluateJavascript(script, null);
        }

        private void OnPageCall(string name, string input)
        {
            if (Element.TryGetFunc(name, out var func))
            {
                Element.CallJsFunction("NativeFuncCallback", name, func(input));
            }
            else if (Element.TryGetAction(name, out var action))
            {
                action(input);
            }
            else
            {
                Element.CallJsFunction("NativeFuncError", name, "no such native function");
            }
        }

        public class ChromeClient : WebChromeClient
        {
        }

        private sealed class Client : WebViewClient
        {
            private readonly HybridWebViewRenderer _renderer;

            public Client(HybridWebViewRenderer renderer)
            {
                _renderer = renderer;
            }

            public override void OnPageFinished(WebView view, string url)
            {
                _renderer.Element.OnLoadFinished();
            }
        }
    }
}
