using Android.Bluetooth;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using Android.Util;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidLinkOSPrinterDiscovery))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    public class AndroidLinkOSPrinterDiscovery : ILinkOSPrinterDiscovery
    {
        private const string LOGNAME = "AndroidLinkOSPrinterDiscovery";

        /// <summary>
        /// Passed to the runtime request; the result comes back to MainActivity under
        /// ID_PERMISSIONREQUEST_LOCATION.
        /// </summary>
        private readonly string[] PERMISSIONS_COARSE_LOCATION =
        {
            Android.Manifest.Permission.AccessCoarseLocation
        };

        /// <summary>
        /// Android supports usb discovery
        /// </summary>
        /// <returns></returns>
        public bool SupportsUSB()
        {
            // Always true on this platform.
            return true;
        }

        // since the call to request permission requires context to function (UI etc), we
        // must store here
        public static IDiscoveryHandler CurrentHandler { get; private set; }

        /// <summary>
        /// Starts searching for printers
        /// </summary>
        /// <param name="handler"></param>
        public void FindBluetoothPrinters(
            IDiscoveryHandler handler)
        {
            // Bluetooth discovery needs coarse location permission, so it is checked first.
            if (ContextCompat.CheckSelfPermission(Forms.Context,
                Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted)
            {
                // The handler is kept so MainActivity can restart discovery with it once
                // permission is granted.
                CurrentHandler = handler;

                // Without permission, no search starts yet; it resumes only when MainActivity
                // receives a grant.
                ActivityCompat.RequestPermissions(MainActivity.CurrentInstance,
                    PERMISSIONS_COARSE_LOCATION,
                    MainActivity.ID_PERMISSIONREQUEST_LOCATION);
            }
            else
            {
                BluetoothDiscoverer.Current.FindPrinters(Forms.Context, handler);
            }
        }
        /// <summary>
        /// Starts searching for printers
        /// </summary>
        /// <param name="handler"></param>
        public void FindUSBPrinters(IDiscoveryHandler handler)
        {
            UsbDiscoverer.Current.FindPrinters(Forms.Context, handler);
        }

        /// <summary>
        /// Requests permission to commuincate with a non-native SDK USB printer.  Not necessary if
        /// printer is native SDK
        /// </summary>
        /// <param name="printer"></param>
        public void RequestUSBPermission(IDiscoveredPrinterUsb printer)
        {
            // The request goes out only while the printer lacks permission, so calling it again is
            // harmless.
            if (!printer.HasPermissionToCommunicate)
            {
                printer.RequestPermission(Forms.Context);
            }
        }

        /// <summary>
        /// Stop searching for printers
        /// </summary>
        public void CancelDiscovery()
        {
            // This assumes the device has a Bluetooth adapter; DefaultAdapter is null when it has
            // none.
            if (BluetoothAdapter.DefaultAdapter.IsDiscovering)
            {
                BluetoothAdapter.DefaultAdapter.CancelDiscovery();
                Log.Info(LOGNAME, "Cancelling Discovery");
            }
        }
    }
}
