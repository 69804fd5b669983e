/*
 * Sends a raw print byte array to a network printer over one TCP connection and reports the
 * outcome as a PrintResults value. An address that does not parse fails at once, with no network
 * activity.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Android.Util;
using Seagull.Mobile.PrintPortal.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidIPPrinting))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    public class AndroidIPPrinting : IIPPrinting
    {
        private const string LOGNAME = "PrintPortalAndroidIPPrinting";

        public PrintResults PrintToIPPrinter(string ipAddress, int portNumber, byte[] printCode)
        {
            IPAddress ip = null;
            // TryParse leaves ip null on failure, which the check below relies on.
            IPAddress.TryParse(ipAddress, out ip);

            if (ip == null)
            {
                return new PrintResults(false, string.Format("Invalid IP address {0}", ipAddress));
            }

            try
            {
                Log.Info(LOGNAME, $"Connecting to {ipAddress} on port {portNumber}");

                var ipPort = new IPEndPoint(ip, portNumber);
                // The socket's address family follows the parsed address, so IPv4 and IPv6 targets
                // both work.
                using (Socket s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.Connect(ipPort);

                    Log.Info(LOGNAME, $"Connected to {ipAddress} on port {portNumber}. Sending data now.");

                    // send it
                    s.Send(printCode);

                    // close it
                    s.Close();

                    Log.Info(LOGNAME, $"Done sending data to {ipAddress} on port {portNumber}.");
                }

                // Success means only that connect, send and close finished without throwing.
                return new PrintResults(true, string.Empty);
            }
            catch (Exception ex)
            {
                // The caller gets a generic message naming the address, while the log keeps the
                // full exception.
                string errResult = string.Format("Failed to send print code to {0}", ipAddress);
                Log.Error(LOGNAME, $"{errResult}. {ex.ToString()}.");
                return new PrintResults(false, errResult);
            }
        }
    }
}
