/*
 * Contract for sending raw print bytes to a printer reached by IP address and port.
 */
namespace Seagull.Mobile.PrintPortal
{
	public interface IIPPrinting
	{
		PrintResults PrintToIPPrinter(string ipAddress, int portNumber, byte[] printCode);
	}
}
