namespace Seagull.Mobile.PrintPortal
{
	/// <summary>
	/// A paired Bluetooth printer: its name and its hardware address.
	/// </summary>
	public class BluetoothPrinterData
	{
		public string PrinterName { get; set; }
		public string PrinterAddress { get; set; }
	}
}
