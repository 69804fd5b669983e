/*
 * Builds a hardware identifier from the first network interface whose physical address has at
 * least six bytes. It packs those bytes into a long, first byte lowest, and returns the decimal
 * text. If no interface qualifies, it returns the fixed fallback constant.
 */
using Seagull.Mobile.PrintPortal.Droid;
using Android.Bluetooth;
using System.Net.NetworkInformation;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidBtLicensing))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Android specific license related functions
    /// </summary>
    public class AndroidBtLicensing : IBtLicensing
    {
        /// <summary>
        /// Returned as text only when no interface gives a usable address.
        /// </summary>
        const long NULL_MAC = 36608747603721L;

        /// <summary>
        /// Returns the device's wifi/lan card's physical hardware address
        /// </summary>
        /// <returns></returns>
        public string GetHardwareID()
        {
            foreach(NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                var address = network.GetPhysicalAddress();
                if (address != null)
                {
                    var bytes = address.GetAddressBytes();
                    // Null or shorter addresses are skipped, and any bytes past the sixth are
                    // ignored.
                    if (bytes != null && bytes.Length >= 6)
                    {
                        long hardwareId = 0;
                        // Example: bytes 01-02-03-04-05-06 give 0x060504030201, which is
                        // 6618611909121; at most 48 bits are set, so the value is never negative.
                        hardwareId |= ((long)bytes[0] & 0xffL) << 0;
                        hardwareId |= ((long)bytes[1] & 0xffL) << 8;
                        hardwareId |= ((long)bytes[2] & 0xffL) << 16;
                        hardwareId |= ((long)bytes[3] & 0xffL) << 24;
                        hardwareId |= ((long)bytes[4] & 0xffL) << 32;
                        hardwareId |= ((long)bytes[5] & 0xffL) << 40;

                        return hardwareId.ToString();
                    }
                }
            }

            return NULL_MAC.ToString();
        }
    }
}
