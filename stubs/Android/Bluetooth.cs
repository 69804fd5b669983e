// Stand-in for Android.Bluetooth: the adapter and its bonded devices come from the device file (the device stand-in sets
// DefaultAdapter); an RFCOMM socket connects over TCP to the Endpoint of the printer behind the device, and fails like
// Android's when the device has none.
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Java.Util;

namespace Android.Bluetooth
{
    public enum MajorDeviceClass
    {
        Phone = 0x200,
        Imaging = 0x600
    }

    public enum DeviceClass
    {
        PhoneSmart = 0x20C,
        ImagingPrinter = 0x680
    }

    public sealed class BluetoothClass : Java.Lang.Object
    {
        public BluetoothClass(MajorDeviceClass majorDeviceClass, DeviceClass deviceClass)
        {
            MajorDeviceClass = majorDeviceClass;
            DeviceClass = deviceClass;
        }

        public MajorDeviceClass MajorDeviceClass { get; }
        public DeviceClass DeviceClass { get; }
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public BluetoothAdapter(bool enabled, ICollection<BluetoothDevice> bondedDevices)
        {
            IsEnabled = enabled;
            BondedDevices = bondedDevices;
        }

        /// <summary>
        /// Null on a phone without Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; set; }

        public bool IsEnabled { get; }
        public ICollection<BluetoothDevice> BondedDevices { get; }
        /// <summary>
        /// Discovery never runs in this stub: IsDiscovering is always false, and CancelDiscovery
        /// returns true without doing anything.
        /// </summary>
        public bool IsDiscovering => false;

        public bool CancelDiscovery()
        {
            return true;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string name, string address, BluetoothClass bluetoothClass, string endpoint)
        {
            Name = name;
            Address = address;
            BluetoothClass = bluetoothClass;
            Endpoint = endpoint;
        }

        public string Name { get; }
        public string Address { get; }
        public BluetoothClass BluetoothClass { get; }

        /// <summary>
        /// host:port of the printer behind this device, or null.
        /// </summary>
        public string Endpoint { get; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket(this);
        }

        [Java.Interop.Export("createRfcommSocket")]
        private BluetoothSocket CreateRfcommSocket(int channel)
        {
            return new BluetoothSocket(this);
        }
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        private readonly BluetoothDevice _device;
        private TcpClient _client;

        internal BluetoothSocket(BluetoothDevice device)
        {
            _device = device;
        }

        public bool IsConnected => _client != null && _client.Connected;
        public Stream InputStream => _client.GetStream();
        public Stream OutputStream => _client.GetStream();

        public void Connect()
        {
            int colon = _device.Endpoint?.LastIndexOf(':') ?? -1;
            if (colon <= 0)
            {
                throw new IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            var client = new TcpClient();
            try
            {
                client.Connect(_device.Endpoint.Substring(0, colon), int.Parse(_device.Endpoint.Substring(colon + 1)));
            }
            catch (SocketException ex)
            {
                client.Dispose();
                throw new IOException("read failed, socket might closed or timeout, read ret: -1", ex);
            }
            _client = client;
        }

        public void Close()
        {
            _client?.Dispose();
        }
    }
}
