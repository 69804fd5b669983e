using System;
using Android.App;
using Seagull.Mobile.PrintPortal;
using Seagull.Mobile.PrintPortal.Droid;
using Android.Preferences;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidNativeSettings))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Not implemented - The default webkit does not support native settings
    /// </summary>
    public class AndroidNativeSettings : INativeSettings
    {
        /// <summary>
        /// Returns a stored string value
        /// </summary>
        /// <param name="key">Key.</param>
        public string GetStringValue(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a stored boolean value
        /// </summary>
        /// <param name="key">Key.</param>
        public bool GetBoolValue(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds or updates a setting
        /// </summary>
        public bool AddorUpdateValue<T>(string key, T value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes the value from the stored settings.
        /// </summary>
        /// <param name="key">Key.</param>
        public void Remove(string key)
        {
            throw new NotImplementedException();
        }

        public void DisplayPreferences()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Always false, so callers should check this first; every other member throws.
        /// </summary>
        public bool SupportsNativeSettings()
        {
            return false;
        }
    }
}
