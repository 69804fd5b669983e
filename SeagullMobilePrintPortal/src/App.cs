/*
 * Starts the app with RootPage as its main page after setting the resource culture, and refreshes
 * RootPage's settings on resume.
 */
namespace Seagull.Mobile.PrintPortal
{
	using Xamarin.Forms;
	using System.Runtime.CompilerServices;

	public class App : Application
	{
		public App ()
		{
			if (Device.RuntimePlatform != "WinPhone")
			{
				Seagull.Mobile.PrintPortal.Properties.AppResources.Culture = DependencyService.Get<ILocalization>().GetPreferredCulture();
			}

			MainPage = new RootPage();
		}

		protected override void OnStart ()
		{
		}

		protected override void OnSleep ()
		{
		}

		protected override void OnResume ()
		{
			if (MainPage != null && MainPage is RootPage)
			{
				RootPage rootPage = (RootPage)MainPage;
				// Loading reads the scalar settings from the native store, so reloading here picks
				// up values changed there while the app was asleep.
				if (rootPage.PrintPortalSettings != null && rootPage.PrintPortalSettings.SupportsNativeSettings == true)
				{
					rootPage.PrintPortalSettings.LoadSettingsFromApplicationProperties();
				}
			}
		}
	}
}
