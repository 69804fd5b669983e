/*
 * Brand colour constants in which the integers repeat the hex string's components: 0x00 is 0, 0x92
 * is 146 and 0xBC is 188.
 */
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
	public static class PrintPortalColors
	{
		public static readonly string BarTenderBlueHex = "#0092BC";
		public static readonly Color BarTenderBlue = Color.FromHex (BarTenderBlueHex);

		public static readonly int BarTenderBlueR = 0;
		public static readonly int BarTenderBlueG = 146;
		public static readonly int BarTenderBlueB = 188;
	}
}
