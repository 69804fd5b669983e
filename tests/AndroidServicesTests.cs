/*
 * Exercises the platform services that the app resolves through the Xamarin.Forms
 * DependencyService: IP and Bluetooth printing, the paired-printer list, LinkOS printing,
 * Bluetooth discovery and notifications. Each test runs inside a TestDevice that is disposed when
 * the test ends. Printers are played either by a loopback TcpListener, whose bytes a background
 * task collects with ReadAll, or by a TestPrinter whose Endpoint is passed to TestDevice as
 * printerEndpoint. Calls that start discovery run on another task. The test waits for the device
 * to report "permission asked" and then sends "grant", because discovery does not finish until the
 * permission is answered.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class AndroidServicesTests
    {
        /// <summary>
        /// Print data for these tests, sent ASCII-encoded. Receivers compare against this exact
        /// string, so a change here applies to both the sent and the expected side.
        /// </summary>
        private const string Label = "^XA^FO50,50^ADN,36,20^FDShipping label^FS^XZ";

        [Fact]
        public async Task IpPrintingDeliversTheBytesAndRejectsANonIpAddress()
        {
            using (new TestDevice())
            {
                var printing = DependencyService.Get<IIPPrinting>();
                // ReadAll runs on its own task because PrintToIPPrinter blocks this thread. The
                // task collects bytes until the sender closes its connection, so awaiting it also
                // shows that the connection was closed.
                var listener = Listen();
                var received = Task.Run(() => ReadAll(listener));

                var result = printing.PrintToIPPrinter("127.0.0.1", Port(listener), Encoding.ASCII.GetBytes(Label));
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(Label, Encoding.ASCII.GetString(await received));

                // "printer.local" is a host name rather than a dotted address. The service refuses
                // it with this exact message, so no listener is needed for this call.
                result = printing.PrintToIPPrinter("printer.local", 9100, Encoding.ASCII.GetBytes(Label));
                Assert.False(result.Success);
                Assert.Equal("Invalid IP address printer.local", result.ErrorMessage);
            }
        }

        [Fact]
        public void PairedPrintersListsOnlyPrintersAndNoneWithBluetoothOff()
        {
            using (new TestDevice())
            {
                // Assert.Single fails if any other paired device also comes back, which is how the
                // test checks that only printers are listed.
                var printer = Assert.Single(DependencyService.Get<IBluetoothPrinting>().GetPairedPrinters());
                Assert.Equal(TestDevice.PrinterName, printer.PrinterName);
                Assert.Equal(TestDevice.PrinterAddress, printer.PrinterAddress);
            }
            // With Bluetooth off, the result is an empty list rather than an error.
            using (new TestDevice(bluetoothEnabled: false))
            {
                Assert.Empty(DependencyService.Get<IBluetoothPrinting>().GetPairedPrinters());
            }
        }

        [Fact]
        public async Task BluetoothPrintingSendsALargeJobInOrderAndFailsForAnUnknownPrinter()
        {
            // The listener is made before the device so its port can go into printerEndpoint.
            // Bytes written on the Bluetooth path for the known printer then arrive at ReadAll.
            var listener = Listen();
            using (new TestDevice(printerEndpoint: "127.0.0.1:" + Port(listener)))
            {
                var printing = DependencyService.Get<IBluetoothPrinting>();
                var received = Task.Run(() => ReadAll(listener));
                // The job holds 33768 bytes, more than 32768, so a sender writing in blocks of
                // that size must write at least twice. Taking i % 251 keeps blocks from repeating:
                // byte 32768 is 32768 % 251 = 138, not 0. A dropped or reordered block therefore
                // changes the sequence.
                byte[] job = Enumerable.Range(0, 32768 + 1000).Select(i => (byte)(i % 251)).ToArray();

                var result = printing.Print(new BluetoothPrinterData { PrinterName = TestDevice.PrinterName, PrinterAddress = TestDevice.PrinterAddress }, job);
                Assert.True(result.Success, result.ErrorMessage);
                // Assert.Equal on arrays compares length and every element in order.
                Assert.Equal(job, await received);

                // The message names the printer by its name, not its address.
                result = printing.Print(new BluetoothPrinterData { PrinterName = "Office Printer", PrinterAddress = "00:11:22:33:44:55" }, job);
                Assert.False(result.Success);
                Assert.Equal("Could not connect to bluetooth device Office Printer", result.ErrorMessage);
            }
        }

        [Fact]
        public void LinkOsPrintSetsZplModeAndSendsTheLabel()
        {
            // The printer starts with languages "line_print". A successful result and exactly
            // Label received mean the job went through despite that starting mode.
            using (var printer = new TestPrinter(languages: "line_print"))
            {
                var result = LinkOsPrint(printer);
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(Label, printer.Received);
            }
        }

        [Fact]
        public void LinkOsPrintReportsPaperOutAndAPrinterWithoutZpl()
        {
            // With paper out, the error carries the paper-out text and Received stays empty, so
            // nothing is sent once the fault is found.
            using (var printer = new TestPrinter(fault: "paper-out"))
            {
                var result = LinkOsPrint(printer);
                Assert.False(result.Success);
                Assert.Contains(AppResources.PrinterPaperOut, result.ErrorMessage);
                Assert.Empty(printer.Received);
            }
            // "Dock Printer" in the expected message is the name that LinkOsPrint passes to Print.
            using (var printer = new TestPrinter(languages: "line_print", zplSettable: false))
            {
                var result = LinkOsPrint(printer);
                Assert.False(result.Success);
                Assert.Equal(string.Format(AppResources.UnableToSetZPLModeError, "Dock Printer"), result.ErrorMessage);
                Assert.Empty(printer.Received);
            }
        }

        [Fact]
        public async Task BluetoothDiscoveryWaitsForTheLocationPermission()
        {
            using (var device = new TestDevice())
            {
                // Discovery runs on another task so that this thread can watch for the permission
                // prompt. IsCompleted being false after the prompt shows that discovery is held
                // there.
                var discovery = Task.Run(() => new LinkOSPrinterDiscoverer().DiscoverPrinters());
                device.WaitFor("permission asked");
                Assert.False(discovery.IsCompleted);

                device.Run("grant");
                // WaitAsync bounds the wait to 30 seconds. A discovery that never ends then fails
                // with a TimeoutException instead of hanging the run.
                var printers = await discovery.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Contains(TestDevice.PrinterAddress, printers.Select(p => p.Address));
            }
        }

        [Fact]
        public void NotificationsShowOnlyWhenEnabled()
        {
            using (var device = new TestDevice())
            {
                // The cast throws if the main page is not a RootPage.
                var settings = ((RootPage)Xamarin.Forms.Application.Current.MainPage).PrintPortalSettings;
                settings.EnableNotifications = false;
                settings.DisplayNotification("Label printed");
                // "wait 0" returns the screen output without waiting. No notification line may
                // appear while notifications are off.
                Assert.DoesNotContain("notification:", device.Run("wait 0"));

                settings.EnableNotifications = true;
                settings.DisplayNotification("Label printed");
                // Once enabled, the notification reads as the app title, a colon, and the message.
                Assert.Contains("notification: " + AppResources.BarTenderPrintPortal + ": Label printed", device.Run("wait 0"));
            }
        }

        /// <summary>
        /// Prints the label as the app does on a phone that sees the printer on its network: discovery runs and asks for
        /// the location permission for its Bluetooth part, which is granted.
        /// </summary>
        private static PrintResults LinkOsPrint(TestPrinter printer)
        {
            using (var device = new TestDevice(printerEndpoint: printer.Endpoint))
            {
                var print = Task.Run(() => LinkOSPrintSupport.Print("Dock Printer", "127.0.0.1", Encoding.ASCII.GetBytes(Label)));
                device.WaitFor("permission asked");
                device.Run("grant");
                // Wait returns false on timeout, and Assert.True turns that into a failure. After
                // that, reading Result does not block.
                Assert.True(print.Wait(TimeSpan.FromSeconds(30)));
                return print.Result;
            }
        }

        private static TcpListener Listen()
        {
            // Port 0 lets the system pick a free loopback port, so tests running at the same time
            // do not collide. Port reads back the actual number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Everything the first client sends until it closes.
        /// </summary>
        private static byte[] ReadAll(TcpListener listener)
        {
            // Only the first client is accepted. CopyTo returns when that client closes, and Stop
            // then refuses any later connection.
            using (var client = listener.AcceptTcpClient())
            using (var bytes = new MemoryStream())
            {
                client.GetStream().CopyTo(bytes);
                listener.Stop();
                return bytes.ToArray();
            }
        }
    }
}
