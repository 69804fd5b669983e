using System;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
    /// <summary>
    /// The root page child pages will round the MenuPage and DetailPage
    /// </summary>
    public class RootPage : MasterDetailPage
    {
        //
        // Views
        //
        private MenuPage _menuPage;

        //
        // Stored data
        //
        public PrintPortalSite CurrentPrintPortalSite { get; set; }
        /// <summary>
        /// This is a field rather than a property; MenuPage and the settings page read it through
        /// the root page.
        /// </summary>
        public PrintPortalApplicationSettings PrintPortalSettings;
        public bool ReloadCurrentSite { get; set; }

        //
        // Service references
        //
        private ILogging _log;

        // Constants
        private const string LOGNAME = "RootPage";

        // This flag is used to determine whether the app is in it's initial launch
        // in this state, the MenuPage's site-related entries are disabled
        private bool _onFirstLaunch;

        /// <summary>
        /// Constructor
        /// </summary>
        public RootPage()
        {
            _log = DependencyService.Get<ILogging>();

            PrintPortalSettings = new PrintPortalApplicationSettings();

            // Tablets show the menu split beside the detail page in portrait orientation
            if ( Device.Idiom == TargetIdiom.Tablet )
            {
                this.MasterBehavior = MasterBehavior.SplitOnPortrait;
            }

            // Create and set up the menu page
            _menuPage = new MenuPage( this );
            Master = _menuPage;

            // Placeholder detail page until a site is opened
            Detail = new Page();

            // Set before NavigatePage so the first Sites navigation can auto-add or launch a site;
            // NavigatePage clears it afterward.
            _onFirstLaunch = true;

            // Go to the sites selection page
            NavigatePage( MenuType.Sites );
        }

        /// <summary>
        /// This method should be called after the first launch only.  Only use is the server url select page.
        /// </summary>
        private async void SetNavigationPageAfterFirstLaunch( PrintPortalSelectServerPage selectServerPage )
        {
            if ( _onFirstLaunch )
            {
                // Any count above 1 does nothing, leaving the user on the select page to pick a
                // site.
                switch ( PrintPortalSettings.SiteCount )
                {
                    case 0:
                        // This site has not been configured yet
                        await selectServerPage.AddNewSite( true );
                        break;
                    case 1:
                        // This site has been configured, can jump right to launching it
                        selectServerPage.LaunchCurrentSite();
                        break;
                }
            }
        }

        /// <summary>
        /// Perform the navigation requested on the root page (after the MenuPage ListView object is tapped)
        /// </summary>
        public async void NavigatePage( MenuType id )
        {
            switch ( id )
            {
                case MenuType.Sites:

                    // Open new site modal page if needed
                    if ( !IsServerSelectModalShown() )
                    {
                        // Add the server url page as a modal page to navigate to
                        var newSitePage = new PrintPortalSelectServerPage( this );
                        // The push is awaited before first-launch handling, so AddNewSite and
                        // LaunchCurrentSite run with the select page already on screen.
                        await Navigation.PushModalAsync( new PrintPortalNavigationPage( newSitePage ) );

                        // If app is on first launch, do some special actions with the new page
                        SetNavigationPageAfterFirstLaunch( newSitePage );
                    }
                    break;

                case MenuType.Settings:
                    // Native-settings platforms never show the in-app settings page.
                    if ( PrintPortalSettings.SupportsNativeSettings )
                    {
                        // iOS and Android get their settings from their native settings app
                        PrintPortalSettings.DisplayPreferences();
                    }
                    else
                    {
                        // Windows (UWP) gets its settings though the actual app
                        await Navigation.PushModalAsync(
                            new PrintPortalNavigationPage( new PrintPortalApplicationsSettingsPage( this ) ) );
                    }
                    break;

                case MenuType.CurrentSite:

                    // If there was no current site configured, prompt the user to select a site
                    // If the server select modal is already open, don't open the modal view again
                    if ( CurrentPrintPortalSite == null && !IsServerSelectModalShown() )
                    {
                        var siteSelectPage = new PrintPortalSelectServerPage( this );
                        // Pushed without animation, unlike the Sites case.
                        await Navigation.PushModalAsync( new PrintPortalNavigationPage( siteSelectPage ), false );
                        SetNavigationPageAfterFirstLaunch( siteSelectPage );
                    }
                    else if ( ReloadCurrentSite )
                    {
                        // Back out the modal page if it is open
                        if ( IsServerSelectModalShown() )
                        {
                            // The server select modal is dismissed before the detail page is
                            // replaced, so the new site is shown directly.
                            await Navigation.PopModalAsync( false );
                        }

                        // Open current site
                        Detail = new PrintPortalNavigationPage( new PrintPortalWebViewPage( CurrentPrintPortalSite ) );

                        // Set flag so we don't reload the web page again unless we have to
                        ReloadCurrentSite = false;
                    }
                    else
                    {
                        // Back out the modal page if it is open
                        if ( IsServerSelectModalShown() )
                        {
                            await Navigation.PopModalAsync( false );
                        }

                        // If the current site failed while loading, load it again with the current site
                        // This allows the site with its settings, such as verbose mode, to be shown properly
                        PrintPortalNavigationPage currentDetailPage = Detail as PrintPortalNavigationPage;
                        // The detail page may still be the placeholder Page, which has no web view
                        // to reload.
                        if ( currentDetailPage != null )
                        {
                            PrintPortalWebViewPage webViewPage = currentDetailPage.CurrentPage as PrintPortalWebViewPage;
                            if ( webViewPage != null )
                            {
                                webViewPage.ReloadSiteIfFailed( this, EventArgs.Empty );
                            }
                        }
                    }
                    break;

                case MenuType.About:
                    await DisplayAlert( AppResources.AboutPrintPortalMobile, AppResources.SeagullScientific2016, AppResources.OK );
                    break;

                default:
                    // Returning here skips closing the menu and clearing the first-launch flag.
                    _log.Error( LOGNAME, string.Format( "Unknown MenuType \"{0}\" passed to the navigation controller", id ) );
                    return;
            }

            // Close the menu if its still open
            IsPresented = false;

            // If the user made it this far, the app is not on first launch
            _onFirstLaunch = false;
        }

        /// <summary>
        /// Checks to see if the server select modal page is the current modal page shown
        /// </summary>
        /// <returns>true if its shown, false if it is not</returns>
        private bool IsServerSelectModalShown()
        {
            // Any modal page whose current page is the server select page counts, not only the top
            // one, so a second copy is never pushed.
            foreach ( Page page in Navigation.ModalStack )
            {
                PrintPortalNavigationPage detailPage = page as PrintPortalNavigationPage;
                PrintPortalSelectServerPage selectServerPage =
                    detailPage != null ? detailPage.CurrentPage as PrintPortalSelectServerPage : null;
                if ( selectServerPage != null )
                {
                    return true;
                }
            }
            return false;
        }

    }
}
