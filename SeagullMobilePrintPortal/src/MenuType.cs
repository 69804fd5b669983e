/*
 * Identifies the menu entries with fixed integer values, numbered from zero.
 */
namespace Seagull.Mobile.PrintPortal
{
	public enum MenuType
	{
		Sites = 0,
		CurrentSite = 1,
		Settings = 2,
		About = 3
	}
}
