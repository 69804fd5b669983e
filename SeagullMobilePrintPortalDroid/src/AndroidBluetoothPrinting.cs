using System;
using System.Collections.Generic;
using System.Threading;
using Android.Bluetooth;
using Android.Util;
using Java.Util;
using Seagull.Mobile.PrintPortal.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidBluetoothPrinting))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Android platform implementation for bluetooth printing
    /// </summary>
    public class AndroidBluetoothPrinting : IBluetoothPrinting
    {
        /// <summary>
        /// The well-known Serial Port Profile UUID, for RFCOMM connections to printers
        /// </summary>
        static UUID SPP_UUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Tag used for every log entry this class writes to the Android log.
        /// </summary>
        private const string LOGNAME = "PrintPortalAndroidBluetoothPrintingSupport";

        /// <summary>
        /// Retrieves a list of known paired bluetooth printers on the current device
        /// </summary>
        /// <returns></returns>
        public ICollection<BluetoothPrinterData> GetPairedPrinters()
        {
            List<BluetoothPrinterData> retPrinters = new List<BluetoothPrinterData>();
            // An empty list, never null, is the answer when there is no adapter or it is switched
            // off.
            if (!this.SupportsBluetooth() || !this.IsBluetoothEnabled())
            {
                return retPrinters;
            }

            // Only bonded (paired) devices are listed; devices found by discovery but not paired
            // never show up here.
            ICollection<BluetoothDevice> devices = BluetoothAdapter.DefaultAdapter.BondedDevices;
            if (devices == null || devices.Count == 0)
            {
                return retPrinters;
            }

            foreach (BluetoothDevice device in devices)
            {
                // A device passes only if its major class is Imaging and its device class has
                // every ImagingPrinter bit set.
                BluetoothClass deviceClass = device.BluetoothClass;

                // If its an image or printing capable device, display it as available.
                if (deviceClass.MajorDeviceClass == MajorDeviceClass.Imaging
                    && (deviceClass.DeviceClass & DeviceClass.ImagingPrinter) == DeviceClass.ImagingPrinter)
                {

                    var printerData = new BluetoothPrinterData()
                    {
                        PrinterName = device.Name,
                        PrinterAddress = device.Address
                    };

                    retPrinters.Add(printerData);
                }
            }

            return retPrinters;
        }

        /// <summary>
        /// Does the device have a bluetooth chip?
        /// </summary>
        /// <returns></returns>
        public bool SupportsBluetooth()
        {
            return BluetoothAdapter.DefaultAdapter != null; // no chip, nothing to see here
        }

        /// <summary>
        /// Is the bluetooth chip on the device enabled right now?
        /// </summary>
        /// <returns></returns>
        public bool IsBluetoothEnabled()
        {
            return this.SupportsBluetooth() && BluetoothAdapter.DefaultAdapter.IsEnabled;
        }

        /// <summary>
        /// Prints a printCode to a printer
        /// </summary>
        /// <param name="printerData"></param>
        /// <param name="printCode"></param>
        public PrintResults Print(BluetoothPrinterData printerData, byte[] printCode)
        {
            // The device is looked up again by name and address, so a printer renamed or unpaired
            // since it was listed comes back as null.
            var device = this.GetBluetoothDevice(printerData);

            if (device == null)
            {
                return new PrintResults(false, $"Could not connect to bluetooth device {printerData.PrinterName}");
            }

            // Up to 3 rounds, each trying the standard socket and, the first time only, the
            // alternative one.
            var socket = EstablishBluetoothConnection(device, 3);

            if (socket == null)
            {
                return new PrintResults(false, $"Could not connect to bluetooth device {printerData.PrinterName}");
            }

            bool sendSuccessful = true;
            string sendResult = string.Empty;

            // With 32768-byte chunks a 70000-byte job goes out as 32768, 32768 and 4464 bytes.
            int chunkSize = 32768;
            try
            {
                // byte limitations on bluetooth transmission. from 16k-32k. chunk into chunks
                // and sleep per our legacy code
                for (int j = 0; j < printCode.Length; j += chunkSize)
                {
                    // The last chunk gets only what is left, so the write never runs past the end
                    // of the array.
                    int dataLengthToSend = j + chunkSize < printCode.Length ? chunkSize : printCode.Length - j;
                    socket.OutputStream.Write(printCode, j, dataLengthToSend);
                    socket.OutputStream.Flush();
                    // The pause is taken only after a full chunk, so a short final chunk goes
                    // straight on to the closing delays.
                    if (dataLengthToSend == chunkSize)
                    {
                        Thread.Sleep(2000);
                    }
                }

                // These delays before each close give the printer time to drain the data before
                // the link drops.
                Thread.Sleep(2000);
                socket.OutputStream.Close();
                Thread.Sleep(2000);
                socket.Close();
            }
            catch (Exception e)
            {
                Log.Error(LOGNAME, e.StackTrace);
                sendSuccessful = false;
                sendResult = e.Message;
                try
                {
                    // The socket is closed only while it is still connected; a failure while
                    // closing is logged and otherwise ignored.
                    if (socket != null && socket.IsConnected)
                        socket.Close();
                }
                catch (Exception ee)
                {
                    Log.Error(LOGNAME, ee.StackTrace);
                }
            }

            // On success the message is empty; on failure it holds the exception message.
            return new PrintResults(sendSuccessful, sendResult);
        }

        /// <summary>
        /// Attempts to find a bluetooth device matching the BluetoothPrinterData name and address
        /// </summary>
        /// <param name="printerData"></param>
        /// <returns></returns>
        BluetoothDevice GetBluetoothDevice(BluetoothPrinterData printerData)
        {
            // Null here covers no adapter, adapter off, nothing paired, or no match.
            if (!this.SupportsBluetooth() || !this.IsBluetoothEnabled())
            {
                return null;
            }

            ICollection<BluetoothDevice> devices = BluetoothAdapter.DefaultAdapter.BondedDevices;
            if (devices == null || devices.Count == 0)
            {
                return null;
            }

            foreach (BluetoothDevice d in devices)
            {
                // Both name and address must match exactly.
                if (d.Name == printerData.PrinterName && d.Address == printerData.PrinterAddress)
                {
                    return d;
                }
            }

            return null;
        }

        /// <summary>
        /// Connects to a bluetooth device
        /// Note android.  apparently has issues.
        /// http://forums.xamarin.com/discussion/3322/android-4-1-1-bluetooth-error-service-discovery-failed
        /// This is the solution
        /// </summary>
        /// <param name="device"></param>
        /// <param name="alternativeConnectionMethod"></param>
        /// <returns></returns>
        private BluetoothSocket Connect(BluetoothDevice device, bool alternativeConnectionMethod)
        {
            // Returns a connected socket or null; exceptions never leave this method.
            if (device == null)
            {
                return null;
            }
                        
            BluetoothSocket bluetoothSocket = null;
            try
            {
                // The standard path opens RFCOMM through the serial port profile UUID.
                if (!alternativeConnectionMethod)
                {
                    // standard connect through the serial port service record
                    bluetoothSocket = device.CreateRfcommSocketToServiceRecord(SPP_UUID);

                }
                else
                {
                    // fallback for Android 4.2
                    bluetoothSocket = device.Class.GetMethod("createRfcommSocket", new Java.Lang.Class[] { Java.Lang.Class.FromType(typeof(int)) }).Invoke(device, 1).Cast<BluetoothSocket>();
                }

                // Connect blocks until it succeeds or throws.
                bluetoothSocket.Connect();
            }
            catch (Exception e)
            {
                Android.Util.Log.Error(LOGNAME, e.StackTrace);
                try
                {
                    // A socket that failed to connect is closed here so it is not left open.
                    bluetoothSocket?.Close();
                }
                catch (Exception ee)
                {
                    Android.Util.Log.Error(LOGNAME, ee.StackTrace);
                }
                bluetoothSocket = null;
            }

            return bluetoothSocket;
        }

        /// <summary>
        /// Attempts to establish a connection with the device.
        /// 
        /// </summary>
        /// <param name="device">The BluetoothDevice to connect to</param>
        /// <param name="maxRetries">max number of times to retry before giving up</param>
        /// <returns></returns>
        private BluetoothSocket EstablishBluetoothConnection(BluetoothDevice device, int maxRetries)
        {
            // The alternative method is tried at most once across all rounds.
            bool hasUsedAlternativeConnect = false;
            BluetoothSocket socket = null;

            // Each round ends with a 1 second sleep, even when it succeeded, so a working first
            // attempt still costs about 1 second.
            for (int i = 0; i < maxRetries; i++)
            {
                // connect
                socket = this.Connect(device, false);

                // try again and then do the alternative method
                if (socket == null && !hasUsedAlternativeConnect)
                {
                    try
                    {
                        Thread.Sleep(1000); 
                    }
                    catch (Exception e)
                    {
                        Android.Util.Log.Error(LOGNAME, e.StackTrace);
                    }
                    socket = this.Connect(device, true);
                    // Once the alternative has been used, later rounds try only the standard
                    // method.
                    hasUsedAlternativeConnect = true; // avoid a 3rd permutation
                }

                // more delay
                try
                {
                    Thread.Sleep(1000);
                }
                catch (Exception e)
                {
                    Android.Util.Log.Error(LOGNAME, e.StackTrace);
                }

                if (socket != null)
                {
                    break; 
                }
            }
            
            // Null when every round failed.
            return socket;
        }
    }
}
