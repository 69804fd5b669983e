/*
 * Contract for a key-value settings store: reading strings and booleans, adding or updating typed
 * values, removing keys and showing preferences.
 */
namespace Seagull.Mobile.PrintPortal
{
	public interface INativeSettings
	{
		string GetStringValue(string key);
		bool GetBoolValue(string key);
		bool AddorUpdateValue<T>(string key, T value);
		void Remove(string key);
		void DisplayPreferences();
		bool SupportsNativeSettings();
	}
}
