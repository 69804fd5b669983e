/*
 * Contract for supplying a hardware identifier string to callers.
 */
namespace Seagull.Mobile.PrintPortal
{
	public interface IBtLicensing
	{
		string GetHardwareID();
	}
}
