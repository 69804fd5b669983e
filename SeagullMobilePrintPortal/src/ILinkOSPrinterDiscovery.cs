/*
 * Contract for finding Bluetooth or USB printers, reporting each result through an
 * IDiscoveryHandler, cancelling discovery and requesting USB permission.
 */
using LinkOS.Plugin.Abstractions;

namespace Seagull.Mobile.PrintPortal
{
	public interface ILinkOSPrinterDiscovery
	{
		void FindBluetoothPrinters(IDiscoveryHandler handler);
		void FindUSBPrinters(IDiscoveryHandler handler);
		void RequestUSBPermission(IDiscoveredPrinterUsb printer);
		void CancelDiscovery();
		bool SupportsUSB();
	}
}
