/*
 * Shows a modal page that asks for a password before the manage-sites action is allowed to
 * continue. When the user presses Continue, the entry text is checked against the password stored
 * in the shared settings. The check runs only if that setting is enabled. On success the modal is
 * popped and the parent server-selection page is told to proceed with
 * ManageSitesMenuToolbarPressed(true). Cancel only pops the modal.
 */
using Seagull.Mobile.PrintPortal.Properties;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Seagull.Mobile.PrintPortal
{
    public partial class ManageSitesPasswordEntry : ContentPage
    {
        private PrintPortalApplicationSettings _settings;
        private PrintPortalSelectServerPage _parentPage;

        public ManageSitesPasswordEntry(PrintPortalApplicationSettings settings, PrintPortalSelectServerPage parentPage)
        {
            _settings = settings;
            _parentPage = parentPage;

            this.InitializeComponent();
            this.Title = AppResources.BarTenderPrintPortal;
            this.ToolbarItems.Add(new ToolbarItem()
            {
                Icon = new Xamarin.Forms.FileImageSource()
                {
                    File = "toolbar_btbug.png"
                }
            });


            // The error label starts hidden and is shown only by a failed check; nothing hides it
            // again, so it stays visible across later attempts.
            PasswordEntryValidationError.IsVisible = false;
        }


        private async void OnContinueButtonClicked(object sender, EventArgs args)
        {            
            if (ValidateManageSitePassword() == true)
            {
                // The modal is dismissed before the parent is notified, so the parent acts with
                // this page already off the stack.
                await Navigation.PopModalAsync();
                _parentPage.ManageSitesMenuToolbarPressed(true);
            }
        	
        	
        }

        private async void OnCancelButtonClicked(object sender, EventArgs args)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Returns true whenever the password feature is off. Otherwise it returns true only on an
        /// exact ordinal string match between the entry text and the stored password, and shows the
        /// error label on a mismatch.
        /// </summary>
        private bool ValidateManageSitePassword()
        {
            bool success = true;

            if (_settings.EnableManageSitePassword == true)
            {
                //validate against the ManageSitePassword
                if (PasswordEntry.Text != _settings.ManageSitePassword)
                {
                    this.PasswordEntryValidationError.IsVisible = true;
                    
                    success = false;
                }
            }

            return success;
        }
    }
}
