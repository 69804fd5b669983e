// Stand-in for the Android half of the LinkOS printer SDK: Bluetooth discovery (the printer-class devices bonded to the
// adapter, connected over their RFCOMM socket) and USB discovery (the device file's Usb list; asking for permission
// grants it).
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
    /// <summary>
    /// Imitates LinkOS printer discovery: each finder reports printers to the handler from a worker
    /// task, then calls DiscoveryFinished. Bluetooth lists only bonded imaging-class devices of an
    /// enabled adapter; USB lists the PhoneState.Usb entries.
    /// </summary>
    public class BluetoothDiscoverer
    {
        public static BluetoothDiscoverer Current { get; } = new BluetoothDiscoverer();

        public void FindPrinters(Context context, IDiscoveryHandler handler)
        {
            Task.Run(() =>
            {
                var adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter != null && adapter.IsEnabled)
                {
                    foreach (var device in adapter.BondedDevices)
                    {
                        if (device.BluetoothClass.MajorDeviceClass == MajorDeviceClass.Imaging)
                        {
                            handler.FoundPrinter(new DiscoveredPrinterBluetooth(device));
                        }
                    }
                }
                handler.DiscoveryFinished();
            });
        }
    }

    public class DiscoveredPrinterBluetooth : DiscoveredPrinter, IDiscoveredPrinterBluetooth
    {
        private readonly BluetoothDevice _device;

        public DiscoveredPrinterBluetooth(BluetoothDevice device) : base(device.Address)
        {
            _device = device;
        }

        public string FriendlyName => _device.Name;

        public override IConnection Connection => new BluetoothConnection(_device);

        private sealed class BluetoothConnection : StreamConnection
        {
            private static readonly Java.Util.UUID SerialPortProfile = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
            private readonly BluetoothDevice _device;

            public BluetoothConnection(BluetoothDevice device)
            {
                _device = device;
            }

            protected override Stream OpenStream()
            {
                var socket = _device.CreateRfcommSocketToServiceRecord(SerialPortProfile);
                socket.Connect();
                return socket.OutputStream;
            }
        }
    }

    public class UsbDiscoverer
    {
        public static UsbDiscoverer Current { get; } = new UsbDiscoverer();

        public void FindPrinters(Context context, IDiscoveryHandler handler)
        {
            Task.Run(() =>
            {
                foreach (var usb in PhoneState.Usb)
                {
                    handler.FoundPrinter(new DiscoveredPrinterUsb(usb.Key, usb.Value));
                }
                handler.DiscoveryFinished();
            });
        }
    }

    public class DiscoveredPrinterUsb : DiscoveredPrinter, IDiscoveredPrinterUsb
    {
        private readonly string _endpoint;

        public DiscoveredPrinterUsb(string name, string endpoint) : base(name)
        {
            _endpoint = endpoint;
        }

        public bool HasPermissionToCommunicate { get; private set; }

        public void RequestPermission(object context)
        {
            // Here permission is granted at once and the context is ignored, whereas Android's USB
            // permission request asks the user first.
            HasPermissionToCommunicate = true;
        }

        public override IConnection Connection
        {
            get
            {
                int colon = _endpoint.LastIndexOf(':');
                return new TcpConnection(_endpoint.Substring(0, colon), int.Parse(_endpoint.Substring(colon + 1)));
            }
        }
    }
}
