/*
 * Navigation page that both constructors style the same way through Initialize: a brand-blue bar
 * from PrintPortalColors, white bar text and a white background.
 */
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
	class PrintPortalNavigationPage : NavigationPage
	{
		public PrintPortalNavigationPage(Page root) : base(root)
		{
			Initialize();
		}

		public PrintPortalNavigationPage() : base()
		{
			Initialize();
		}

		private void Initialize()
		{
			this.BarBackgroundColor = PrintPortalColors.BarTenderBlue;
			this.BarTextColor = Color.White;
			this.BackgroundColor = Color.White;
		}
	}
}
