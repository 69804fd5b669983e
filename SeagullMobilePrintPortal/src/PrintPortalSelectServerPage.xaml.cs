/*
 * Lists the configured Print Portal sites and lets the user launch one or, in manage mode, add,
 * edit or remove sites. The view model is built from the root page's settings, and each change to
 * the list goes through RebindSiteList, which clears the selection and disables the action buttons
 * until an item is picked again. Outside manage mode, selecting a site launches it by storing it
 * as the root's current site and asking the root to navigate. Turning manage mode on may first
 * push a modal password page, which receives the settings and this page.
 */
using System;
using System.Threading.Tasks;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
    public partial class PrintPortalSelectServerPage : ContentPage
    {
        private const String LOGNAME = "PrintPortalSelectServerPage";
        private readonly ILogging _log;

        private readonly RootPage _root;
        /// <summary>
        /// While true, selecting a site only enables the buttons instead of launching it, and
        /// ButtonsPanel is shown.
        /// </summary>
        private bool _isInManageMode;

        public PrintPortalSelectServerViewModel ViewModel { get; private set; }

        public PrintPortalSelectServerPage(RootPage root)
        {
            _root = root;
            _log = DependencyService.Get<ILogging>();
            InitializeComponent();

            Title = AppResources.BarTenderPrintPortal;

            var manageSitesMenuItem = new ToolbarItem
            {
                Text = AppResources.Manage,
                Command = new Command(() => ManageSitesMenuToolbarPressed(false))
            };
            ToolbarItems.Add(manageSitesMenuItem);

            var supportMenuItem = new ToolbarItem {Icon = "toolbar_btbug.png"};
            ToolbarItems.Add(supportMenuItem);

            // This must come before RebindSiteList, which does nothing while ViewModel is null.
            ViewModel = new PrintPortalSelectServerViewModel(_root.PrintPortalSettings);
            RebindSiteList();
            ButtonsPanel.IsVisible = false;
        }

        /// <summary>
        /// Passing true skips the password prompt; turning manage mode off never asks for it.
        /// </summary>
        public async void ManageSitesMenuToolbarPressed(Boolean bypassPassword)
        {
            var settings = _root.PrintPortalSettings;
            if (!_isInManageMode)
            {
                // When the prompt is pushed the method returns without toggling, so manage mode
                // stays off for now.
                if (settings.EnableManageSitePassword && !bypassPassword)
                {
                    var pwEntry = new ManageSitesPasswordEntry(settings, this);
                    await Navigation.PushModalAsync(new PrintPortalNavigationPage(pwEntry));
                    return;
                }
            }
            _isInManageMode = !_isInManageMode;
            RebindSiteList();
            ButtonsPanel.IsVisible = _isInManageMode;
        }

        public async Task AddNewSite(Boolean onFirstLaunch)
        {
            _root.CurrentPrintPortalSite = null;
            // Unlike the edit path, the wizard receives null in place of an existing site.
            await Navigation.PushModalAsync(new PrintPortalNavigationPage(new SiteConfigurationWizard(this, null, onFirstLaunch)));
        }

        public void LaunchCurrentSite()
        {
            if (ViewModel.Sites == null || ViewModel.Sites.Count == 0)
            {
                return;
            }

            // With exactly one site it is used whatever the selection; otherwise the list's
            // selected item is used, and no selection ends the call.
            var site = ViewModel.Sites.Count == 1 ? ViewModel.Sites[0] : SitePickerListView.SelectedItem as PrintPortalSite;
            if (site == null)
            {
                return;
            }

            // ReloadCurrentSite is true only when no site is current or the chosen one differs by
            // Equals, so launching the same site again navigates without a reload.
            if (_root.CurrentPrintPortalSite == null || !_root.CurrentPrintPortalSite.Equals(site))
            {
                _root.ReloadCurrentSite = true;
                _root.CurrentPrintPortalSite = site;
            }
            else
            {
                _root.ReloadCurrentSite = false;
            }

            _root.NavigatePage(MenuType.CurrentSite);
        }

        private async void OnAddButtonClicked(object sender, EventArgs args)
        {
            await AddNewSite(false);
        }

        private void OnRemoveButtonClicked(object sender, EventArgs args)
        {
            if (SitePickerListView.SelectedItem == null)
            {
                return;
            }

            var pps = SitePickerListView.SelectedItem as PrintPortalSite;
            // Sites are removed by DisplayName, and the current site is cleared so the next launch
            // sets ReloadCurrentSite to true.
            ViewModel.Settings.RemoveSite(pps.DisplayName);
            _root.CurrentPrintPortalSite = null;
            RebindSiteList();
        }

        private async void OnEditButtonClicked(object sender, EventArgs args)
        {
            if (ViewModel.Sites.Count == 0 || SitePickerListView.SelectedItem == null)
            {
                return;
            }

            var pps = SitePickerListView.SelectedItem as PrintPortalSite;
            var siteConfigurationWizard = new SiteConfigurationWizard(this, pps, false);
            await Navigation.PushModalAsync(new PrintPortalNavigationPage(siteConfigurationWizard));
        }

        private void OnLaunchPrintPortalButtonClicked(object sender, EventArgs args)
        {
            LaunchCurrentSite();
        }

        private void SitePickerListViewItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // A null selection disables all three action buttons.
            var enabled = args.SelectedItem != null;
            ButtonLaunchPrintPortal.IsEnabled = enabled;
            ButtonRemove.IsEnabled = enabled;
            ButtonEdit.IsEnabled = enabled;

            if (!_isInManageMode && enabled)
            {
                LaunchCurrentSite();
            }
        }

        public void RebindSiteList()
        {
            if (ViewModel == null)
            {
                return;
            }

            SitePickerListView.ItemsSource = ViewModel.Sites;
            // Resetting the selection keeps an item from the old list from being launched, edited
            // or removed.
            SitePickerListView.SelectedItem = null;
            ButtonLaunchPrintPortal.IsEnabled = false;
            ButtonRemove.IsEnabled = false;
            ButtonEdit.IsEnabled = false;
        }
    }
}
