/*
 * Contract for listing paired Bluetooth printers, checking Bluetooth support and state, and
 * sending raw print bytes to one printer.
 */
using System.Collections.Generic;

namespace Seagull.Mobile.PrintPortal
{
	public interface IBluetoothPrinting
	{
		ICollection<BluetoothPrinterData> GetPairedPrinters();
		bool SupportsBluetooth();
		bool IsBluetoothEnabled();
		PrintResults Print(BluetoothPrinterData printerData, byte[] printCode);
	}
}
