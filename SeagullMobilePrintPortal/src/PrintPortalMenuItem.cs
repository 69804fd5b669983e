/*
 * One menu entry made of an icon, a title and a menu type, with the type defaulting to Sites.
 */
namespace Seagull.Mobile.PrintPortal
{
	class PrintPortalMenuItem
	{
		public PrintPortalMenuItem()
		{
			MenuType = MenuType.Sites;
		}
		public string Icon { get; set; }
		public string Title { get; set; }
		public MenuType MenuType { get; set; }
	}
}
