/*
 * Keeps the app's settings: the notification flag, the manage-site password flag and value, and a
 * dictionary of sites keyed by name. It persists them as one JSON string under a fixed key in
 * Application.Current.Properties. The constructor sets defaults and then loads at once, so
 * Application.Current must already exist when it runs. On platforms with a native settings store,
 * the three scalar values are also written there and read back from it, while sites always
 * round-trip through the JSON. Each successful add or remove of a site saves immediately.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Seagull.Mobile.PrintPortal.Properties;
using Newtonsoft.Json;

namespace Seagull.Mobile.PrintPortal
{
	//Encapulates the Application Level Settings for the BarTender Print Portal application
	//This includes a collection of sites, application preferences (such as Notificatons) and 
	//authentication settings.
	public class PrintPortalApplicationSettings
	{
		/// <summary>
		/// Serves both as the log tag and as the Properties key that holds the serialized JSON, so
		/// renaming it orphans settings saved earlier.
		/// </summary>
		private const string LOGNAME = "PrintPortalApplicationSettings";
		private ILogging _log;
		private INativeSettings _nativeSettings;

		public bool EnableNotifications { get; set; }
		public Dictionary<string, PrintPortalSite> Sites { get; set; }

		public bool EnableManageSitePassword { get; set; }
		public string ManageSitePassword { get; set; }

		public PrintPortalApplicationSettings ()
		{
			_log = DependencyService.Get<ILogging> ();
			_nativeSettings = DependencyService.Get<INativeSettings> ();

			EnableNotifications = true;
			EnableManageSitePassword = false;
			ManageSitePassword = string.Empty;
			Sites = new Dictionary<string, PrintPortalSite> ();

			LoadSettingsFromApplicationProperties ();
		}


		//Saves the application settings to Xamarin.Forms.Application.Current.Properties dictionary
		//For persistance this dictionary will be saved by Xamarin.Forms when the application stops executing
		public void SaveSettingsToApplicationProperties ()
		{
			// Sites are stored as a nested object, and on load Json.NET returns them as a JObject,
			// which is deserialized again separately below.
			Dictionary<string,object> settingsDict = new Dictionary<string, object> ();
			settingsDict.Add ("EnableNotifications", this.EnableNotifications);
			settingsDict.Add ("EnableManageSitePassword", this.EnableManageSitePassword);
			settingsDict.Add ("ManageSitePassword", this.ManageSitePassword);
			settingsDict.Add ("Sites", Sites);

			// The native store receives only the three scalars, and sites live only in the JSON.
			if (_nativeSettings.SupportsNativeSettings ()) {
				_nativeSettings.AddorUpdateValue<bool>("EnableNotifications", EnableNotifications);
				_nativeSettings.AddorUpdateValue<bool>("EnableManageSitePassword", EnableManageSitePassword);
				_nativeSettings.AddorUpdateValue<string>("ManageSitePassword", ManageSitePassword);
			}

			// Replaces any JSON stored earlier under the same key.
			Xamarin.Forms.Application.Current.Properties[LOGNAME] = JsonConvert.SerializeObject (settingsDict);
		}

		//Loads the Application settings from Xamarin.Forms.Application.Current.Properties dictionary
		public void LoadSettingsFromApplicationProperties ()
		{
			Dictionary<string, object> applicationSettings = new Dictionary<string, object> ();
			object serializedSettingsObject = null;
			// A missing key leaves serializedSettingsObject null, which falls to the error branch,
			// so a first run with nothing saved logs an error and keeps the constructor defaults.
			Xamarin.Forms.Application.Current.Properties.TryGetValue (LOGNAME, out serializedSettingsObject);
			try {
				if (serializedSettingsObject != null && serializedSettingsObject is string
					&& (string.IsNullOrEmpty (serializedSettingsObject as string) == false)) {
					applicationSettings = JsonConvert.DeserializeObject<Dictionary<string, object>> (serializedSettingsObject.ToString());
					// Native values take precedence, but they are read only when a non-empty JSON
					// string also exists.
					if (_nativeSettings.SupportsNativeSettings ()) {
						EnableNotifications = _nativeSettings.GetBoolValue ("EnableNotifications");
						EnableManageSitePassword = _nativeSettings.GetBoolValue ("EnableManageSitePassword");
						ManageSitePassword = _nativeSettings.GetStringValue ("ManageSitePassword");
					} else {
						object enableNotificationsObject = null;
						applicationSettings.TryGetValue ("EnableNotifications", out enableNotificationsObject);
						// Json.NET returns JSON booleans as bool, so a missing key or a value of
						// another type keeps the current value.
						EnableNotifications = (enableNotificationsObject is bool) ? (bool)enableNotificationsObject : EnableNotifications;

						object enableManageSitePasswordObject = null;
						applicationSettings.TryGetValue ("EnableManageSitePassword", out enableManageSitePasswordObject);
						EnableManageSitePassword = (enableManageSitePasswordObject is bool) ? (bool)enableManageSitePasswordObject : EnableManageSitePassword;

						object manageSitePasswordObject = null;
						applicationSettings.TryGetValue ("ManageSitePassword", out manageSitePasswordObject);
						ManageSitePassword = (manageSitePasswordObject != null && manageSitePasswordObject is string) ?
							(string)manageSitePasswordObject : ManageSitePassword;
					}

					object sites = null;
					applicationSettings.TryGetValue ("Sites", out sites);
					// Sites are replaced as a whole and never merged, and if the entry is absent
					// or not an object the existing dictionary stays.
					if (sites != null && sites is Newtonsoft.Json.Linq.JObject) {
						Sites = JsonConvert.DeserializeObject<Dictionary<string, PrintPortalSite>>(sites.ToString());
					}
				} else {
					_log.Error (LOGNAME, "Application settings from Application storage is not a well formed String.");
				}
			} catch (Exception ex) {
				// The exception is logged and swallowed, fields assigned before the failure keep
				// their new values, and the rest stay as they were.
				_log.Exception(LOGNAME, ex);
			}
		}


		/// <summary>
		/// Sites are keyed by DisplayName, so a duplicate name is rejected with a logged error and
		/// nothing is saved.
		/// </summary>
		public void AddSite (PrintPortalSite site)
		{
			if (Sites.ContainsKey (site.DisplayName) == false) {
				Sites.Add (site.DisplayName, site);
				//Save settings after each modification to the Sites dictionary
				SaveSettingsToApplicationProperties ();
			} else {
				this._log.Error (LOGNAME, string.Format ("Attempted to add a Print Portal Site with the name {0}, which is already defined as a site.", site.DisplayName));
			}
		}

		/// <summary>
		/// An unknown name logs an error and leaves the stored settings untouched.
		/// </summary>
		public void RemoveSite (string name)
		{
			if (Sites.ContainsKey (name)) {
				Sites.Remove (name);
				//Save settings after each modification to the Sites dictionary
				SaveSettingsToApplicationProperties ();
			} else {
				this._log.Error (LOGNAME, string.Format ("Attempt made to remove a Print Portal Site with the name {0}, which does not exists as a defined site.", name));
			}
		}

		/// <summary>
		/// Returns null rather than throwing when no site has that name.
		/// </summary>
		public PrintPortalSite GetSiteByName (string name)
		{
			if (Sites.ContainsKey (name)) {
				return Sites [name];
			} else {
				return null;
			}
		}

		/// <summary>
		/// Does nothing when notifications are disabled, and otherwise shows the text under the
		/// localized application-name resource as its title.
		/// </summary>
		public void DisplayNotification(string notificationText) {
			if (this.EnableNotifications) {
				INotification notification = DependencyService.Get<INotification> ();
				notification.DisplayNotification (Seagull.Mobile.PrintPortal.Properties.AppResources.BarTenderPrintPortal, notificationText);
			}
		}

		/// <summary>
		/// Returns 0 if Sites has been set to null through its public setter.
		/// </summary>
		public int SiteCount {
			get {
				if (Sites != null) {
					return Sites.Count;
				} else {
					return 0;
				}
			}
		}
			
		/// <summary>
		/// Does nothing on platforms without native settings.
		/// </summary>
		public void DisplayPreferences()
		{
			if (_nativeSettings.SupportsNativeSettings ()) {
				_nativeSettings.DisplayPreferences ();
			}
		}
		/// <summary>
		/// Queries the platform service on every read, and App.OnResume uses it to decide whether
		/// to reload.
		/// </summary>
		public bool SupportsNativeSettings
		{
			get
			{
				return _nativeSettings.SupportsNativeSettings ();
			}
		}
	}
}
