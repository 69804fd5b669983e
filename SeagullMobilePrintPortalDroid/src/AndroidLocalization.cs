using System.Globalization;
using Android.Content;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidLocalization))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Android implementation
    /// </summary>
    public class AndroidLocalization : ILocalization
    {
        /// <summary>
        /// Cached after the first call, so every later call returns the same instance.
        /// </summary>
        CultureInfo _cultureInfo;

        /// <summary>
        /// Gets the user's language as a CultureInfo or defaults to en-US
        /// </summary>
        /// <returns>The preferred culture.</returns>
        public CultureInfo GetPreferredCulture()
        {
            if (_cultureInfo != null)
            {
                return _cultureInfo;
            }

            // The language is always en-US; the device setting is not read.
            _cultureInfo = new CultureInfo("en-US");
            return _cultureInfo;
        }
    }
}
