// Stand-in for XLabs.Forms' HybridWebView: a web view element that the page calls native functions through and that runs
// JavaScript in the page. The Android renderer (stubs/Android) loads Uri, raises LoadFinished and carries out the requests.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using XLabs.Serialization;

namespace XLabs.Forms.Controls
{
    public class HybridWebView : View
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(HybridWebView), null);

        /// <summary>
        /// Raised by the renderer after each page load.
        /// </summary>
        public EventHandler LoadFinished;

        /// <summary>
        /// Raised with the script to run in the page; the renderer runs it.
        /// </summary>
        public event EventHandler<string> JavaScriptLoadRequested;

        private readonly IJsonSerializer _serializer;
        private readonly Dictionary<string, Func<string, object[]>> _functions = new Dictionary<string, Func<string, object[]>>();
        private readonly Dictionary<string, Action<string>> _callbacks = new Dictionary<string, Action<string>>();

        public HybridWebView(IJsonSerializer serializer)
        {
            _serializer = serializer;
        }

        public Uri Uri
        {
            get { return (Uri)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public void RegisterNativeFunction(string name, Func<string, object[]> func)
        {
            _functions[name] = func;
        }

        public void RegisterCallback(string name, Action<string> action)
        {
            _callbacks[name] = action;
        }

        public bool TryGetFunc(string name, out Func<string, object[]> func)
        {
            return _functions.TryGetValue(name, out func);
        }

        public bool TryGetAction(string name, out Action<string> action)
        {
            return _callbacks.TryGetValue(name, out action);
        }

        public void InjectJavaScript(string script)
        {
            JavaScriptLoadRequested?.Invoke(this, script);
        }

        /// <summary>
        /// Injects name(arg1,arg2,...) with each argument serialized.
        /// </summary>
        public void CallJsFunction(string funcName, params object[] parameters)
        {
            InjectJavaScript(string.Format("{0}({1});", funcName, string.Join(",", parameters.Select(p => _serializer.Serialize(p)))));
        }

        public void OnLoadFinished()
        {
            LoadFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
