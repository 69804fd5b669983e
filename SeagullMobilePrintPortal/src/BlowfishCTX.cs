/*
 * Holds an 18-element long array and a 4-by-256 long table, all zero when created.
 */
namespace Seagull.Mobile.PrintPortal
{
	public class BlowfishCTX {
		public long[] P = new long[18];
		public long[,] S = new long[4, 256];
	};
}
