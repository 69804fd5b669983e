// Stand-in for Android's view classes and its WebView (Android.Views, Android.Widget, Android.Webkit) as far as the Droid
// files and the renderers use them. The WebView does real HTTP GETs, keeps the history, and records the JavaScript it is
// asked to run in PhoneState for the device stand-in to print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Views;

namespace Android.Views
{
    /// <summary>
    /// Imitates Android views and the WebView. The WebView fetches pages with a plain HTTP GET,
    /// takes the title and simple anchor links out with regexes, and keeps a back history. Script
    /// calls and file-chooser results are only written to PhoneState.Events.
    /// </summary>
    public class View : Java.Lang.Object
    {
        public int Id { get; set; }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public int ChildCount => _children.Count;

        public View GetChildAt(int index)
        {
            return _children[index];
        }

        public void AddView(View child)
        {
            _children.Add(child);
        }

        public void RemoveView(View child)
        {
            _children.Remove(child);
        }
    }
}

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
    }
}

namespace Android.Webkit
{
    public interface IValueCallback : Android.Runtime.IJavaObject
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebChromeClient : Java.Lang.Object
    {
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public class WebView : ViewGroup
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private WebViewClient _client;

        public string Url { get; private set; }
        public string Title { get; private set; }
        public string Status { get; private set; }
        /// <summary>The page's links: text and address.</summary>
        public List<KeyValuePair<string, string>> Links { get; } = new List<KeyValuePair<string, string>>();
        public WebChromeClient WebChromeClient { get; private set; }

        /// <summary>
        /// What the page's script reaches through the JavaScript bridge: a native call by name with its input.
        /// </summary>
        public Action<string, string> PageCall { get; set; }

        public static void SetWebContentsDebuggingEnabled(bool enabled)
        {
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            WebChromeClient = client;
        }

        public void SetWebViewClient(WebViewClient client)
        {
            _client = client;
        }

        public void LoadUrl(string url)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(url);
            _index = _history.Count - 1;
            Load(url);
        }

        public bool CanGoBack()
        {
            return _index > 0;
        }

        public void GoBack()
        {
            if (CanGoBack())
            {
                Load(_history[--_index]);
            }
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            // The script is only logged, never run, and resultCallback is never called, unlike
            // Android, which runs the script in the page and passes its result to the callback.
            PhoneState.Events.Enqueue("js: " + script);
        }

        /// <summary>
        /// The page's file field was clicked: the chrome client's exported openFileChooser is asked for a file.
        /// </summary>
        public void ClickFileInput()
        {
            var chooser = WebChromeClient?.GetType().GetMethods()
                .FirstOrDefault(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == "openFileChooser");
            chooser?.Invoke(WebChromeClient, new object[] { new FileCallback(), new Java.Lang.String("image/*"), new Java.Lang.String(string.Empty) });
        }

        private async void Load(string url)
        {
            Interlocked.Increment(ref PhoneState.Busy);
            try
            {
                string status, html = string.Empty;
                try
                {
                    using (var response = await Http.GetAsync(url))
                    {
                        status = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                        html = await response.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception ex)
                {
                    status = "error: " + ex.Message;
                }
                var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Title = title.Success ? title.Groups[1].Value.Trim() : string.Empty;
                Links.Clear();
                foreach (Match link in Regex.Matches(html, "<a href=\"([^\"]*)\">([^<]*)</a>", RegexOptions.IgnoreCase))
                {
                    Links.Add(new KeyValuePair<string, string>(WebUtility.HtmlDecode(link.Groups[2].Value), new Uri(new Uri(url), WebUtility.HtmlDecode(link.Groups[1].Value)).AbsoluteUri));
                }
                Url = url;
                Status = status;
                _client?.OnPageFinished(this, url);
            }
            finally
            {
                Interlocked.Decrement(ref PhoneState.Busy);
            }
        }

        private sealed class FileCallback : Java.Lang.Object, IValueCallback
        {
            public void OnReceiveValue(Java.Lang.Object value)
            {
                PhoneState.Events.Enqueue("page received file: " + (value?.ToString() ?? "(none)"));
            }
        }
    }
}
