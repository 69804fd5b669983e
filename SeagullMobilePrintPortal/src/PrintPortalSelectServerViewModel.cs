/*
 * Exposes the sites stored in the application settings as a list for server selection, building a
 * fresh list from the settings' keyed collection on every read.
 */
using System.Collections.Generic;

namespace Seagull.Mobile.PrintPortal
{
	public class PrintPortalSelectServerViewModel
	{
		public PrintPortalApplicationSettings Settings;

		public PrintPortalSelectServerViewModel(PrintPortalApplicationSettings settings)
		{
			this.Settings = settings;
		}

		public List<PrintPortalSite> Sites
		{
			get {
				var Sites = new List<PrintPortalSite> ();

				// When the settings hold no site collection, the getter returns an empty list
				// instead of null.
				if (Settings.Sites != null) {
					foreach(var key in Settings.Sites.Keys) {
						Sites.Add (Settings.Sites [key]);

					}
				}

				return Sites;
			}
		}
	}
}
