using System.Collections.Generic;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
    public partial class MenuPage : ContentPage
    {
        RootPage _root;

        public MenuPage( RootPage root )
        {
            // The root page is kept so that menu taps can ask it to navigate.
            _root = root;

            InitializeComponent();

            BuildNavigationMenu();
        }

        /// <summary>
        /// Event that gets called when the ListView changes so other parts of the app can be notified.
        /// </summary>
        private void OnListViewMenuChanged( object sender, SelectedItemChangedEventArgs e )
        {
            // Setting SelectedItem to null below raises this event again with a null item; this
            // check ends that second call.
            if ( e.SelectedItem == null ) return;
            if ( !(e.SelectedItem is PrintPortalMenuItem ) ) return;
            // The selection is cleared after navigating so tapping the same entry again still
            // raises a change.
            if ( !( sender is ListView ) ) return;

            // Load the content for the center page
            _root.NavigatePage( ( (PrintPortalMenuItem) e.SelectedItem ).MenuType );

            // Unhighlight the menu item
            ( (ListView) sender ).SelectedItem = null;
        }

        /// <summary>
        /// This method dynamically builds the menu, putting ones that can't be disabled first.
        /// </summary>
        private void BuildNavigationMenu()
        {
            // Create the list of menu items
            List<PrintPortalMenuItem> menuList = new List<PrintPortalMenuItem>();

            // Always mandatory first entry
            menuList.Add( new PrintPortalMenuItem
            {
                Title = AppResources.Sites,
                MenuType = MenuType.Sites,
                Icon = "icon.png"
            } );

            // Non-mandatory entries here
            menuList.Add( new PrintPortalMenuItem
            {
                Title = AppResources.Settings,
                MenuType = MenuType.Settings,
                Icon = "settings.png"
            } );
            // The list order is the display order, and Sites must stay first.
            menuList.Add( new PrintPortalMenuItem
            {
                Title = AppResources.About,
                MenuType = MenuType.About,
                Icon = "info.png"
            } );

            // Set the ListView
            ListViewMenu.ItemsSource = menuList;
        }
    }
}
