using System;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
    public partial class PrintPortalApplicationsSettingsPage : ContentPage
    {
        /// <summary>
        /// This is the root page's settings object, shared by reference, so saved changes are seen
        /// app-wide.
        /// </summary>
        private PrintPortalApplicationSettings _settings;

        public PrintPortalApplicationsSettingsPage( RootPage root )
        {
            InitializeComponent();

            _settings = root.PrintPortalSettings;

            // Set the title
            Title = AppResources.BarTenderPrintPortal;

            // Load up the toolbar buttons
            var tbi = new ToolbarItem { Icon = "toolbar_btbug.png" };
            ToolbarItems.Add( tbi );

            // Set the UI values
            InitializeSettings();
        }

        /// <summary>
        /// Initialized the setting options based on app settings
        /// </summary>
        private void InitializeSettings()
        {
            // The entry is enabled and filled only when the switch is on, so a stored password is
            // not shown while the feature is off.
            bool enableManageSitePassword = _settings.EnableManageSitePassword;

            // Start with the toggle value, the entry being disabled or not depends on its state
            SwitchEnableManageSitePassword.IsToggled = enableManageSitePassword;
            EntryManageSitePassword.IsEnabled = enableManageSitePassword;

            // Set the password value to the entry, or blank, depending on the toggle
            EntryManageSitePassword.Text = enableManageSitePassword ? _settings.ManageSitePassword : string.Empty;
        }

        /// <summary>
        /// Updates the app setting values
        /// </summary>
        private void OnSaveButtonClicked( object sender, EventArgs args )
        {
            // Do any UI validation before updating the setting values
            if ( SwitchEnableManageSitePassword.IsToggled &&
                 string.IsNullOrEmpty( EntryManageSitePassword.Text ) )
            {
                // The settings are left unchanged and the modal stays open until the password is
                // given or the switch is turned off.
                ManageSitePasswordValidationError.Text = AppResources.RequirePasswordManageSitesValidationError;
                return;
            }

            // Update setting values
            _settings.EnableManageSitePassword = SwitchEnableManageSitePassword.IsToggled;
            // Turning the switch off clears the stored password, so turning it back on always
            // needs a new one.
            _settings.ManageSitePassword = _settings.EnableManageSitePassword ? EntryManageSitePassword.Text : string.Empty;

            // Save the settings
            _settings.SaveSettingsToApplicationProperties();

            // Return to previous screen
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Changes the entry password being enabled or not based on the switch value
        /// </summary>
        private void SwitchEnableManageSitePasswordChanged( object sender, EventArgs args )
        {
            // Disabling the entry leaves its text in place; Save discards that text when the
            // switch is off.
            EntryManageSitePassword.IsEnabled = SwitchEnableManageSitePassword.IsToggled;
        }

        /// <summary>
        /// Return to previous screen
        /// </summary>
        private async void OnCancelButtonClicked( object sender, EventArgs args )
        {
            await Navigation.PopModalAsync();
        }
    }
}
