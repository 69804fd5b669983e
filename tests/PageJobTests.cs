/*
 * Drives the page's calls into native functions from end to end. A TestServer hosts the site, most
 * tests add a TestPrinter, and a TestDevice given the printer's endpoint opens the site with
 * AddSite and takes text commands through Run. Page calls are sent as "call NAME args". Answers
 * are read from the "js:" lines that Run or WaitFor return: NativeFuncCallback for direct answers,
 * or a named callback such as FirePrintCallback for printing. A print job goes License, then
 * MakeCode through the server's API/PrintCode, then WithCode, then ClientPrint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Xamarin.Forms;
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class PageJobTests
    {
        /// <summary>
        /// Printer objects as the page passes them to ClientPrint and CreatePrintLicense. WithCode
        /// relies on each one ending in a single closing brace.
        /// </summary>
        private const string BluetoothPrinter = "{\"PrinterName\":\"Label Printer\",\"PortType\":\"bluetooth\",\"PortValue\":\"AC:3F:A4:10:20:30\",\"ClientPrintType\":\"queue\"}";
        private const string LinkOSPrinter = "{\"PrinterName\":\"127.0.0.1\",\"PortType\":\"linkos\",\"PortValue\":\"127.0.0.1\",\"ClientPrintType\":\"linkos\"}";

        [Fact]
        public void NativeFunctionsAnswerThePage()
        {
            using (var server = new TestServer())
            using (var printer = new TestPrinter())
            using (var device = new TestDevice(printerEndpoint: printer.Endpoint))
            {
                device.AddSite(server.Root);
                string hardwareId = DependencyService.Get<IBtLicensing>().GetHardwareID();

                // The answer [2] is a number, so it is matched as raw text. Answer calls
                // GetString, which throws on a number.
                Assert.Contains("js: NativeFuncCallback(\"GetAppVersionNumber\",[2]);", device.Run("call GetAppVersionNumber"));
                string printers = Answer(device.Run("call GetClientPrinters"), "GetClientPrinters");
                Assert.Contains("Label Printer", printers);
                Assert.Contains(TestDevice.PrinterAddress, printers);
                // A paired device that is not a printer must not appear in the list.
                Assert.DoesNotContain("Phone", printers);
                // The license is the port type, hardware id, printer name and address joined by
                // "|", for example "bluetooth|<id>|Label Printer|AC:3F:A4:10:20:30".
                Assert.Equal("bluetooth|" + hardwareId + "|Label Printer|AC:3F:A4:10:20:30", License(device, BluetoothPrinter));
            }
        }

        [Fact]
        public void ClientPrintReachesThePrinterOverIpBluetoothAndLinkOS()
        {
            using (var server = new TestServer())
            using (var printer = new TestPrinter())
            using (var device = new TestDevice(printerEndpoint: printer.Endpoint))
            {
                device.AddSite(server.Root);

                // Endpoint has the form host:port, and element 1 of the split is the port. This
                // takes for granted that the host contains no colon.
                string ip = IpPrinter(printer.Endpoint.Split(':')[1]);
                Assert.Contains("\"Success\":true", Print(device, server, ip, ip, "^XA^FDover IP^FS^XZ"));
                Assert.Contains("^XA^FDover IP^FS^XZ", printer.Received);

                Assert.Contains("\"Success\":true", Print(device, server, BluetoothPrinter, BluetoothPrinter, "^XA^FDover Bluetooth^FS^XZ"));
                Assert.Contains("^XA^FDover Bluetooth^FS^XZ", printer.Received);

                // LinkOS is not sent through Print, because a permission prompt comes between the
                // call and FirePrintCallback. WaitFor("FirePrintCallback") would wait forever
                // without the grant.
                device.Run("call ClientPrint " + WithCode(LinkOSPrinter, MakeCode(server, License(device, LinkOSPrinter), "^XA^FDover LinkOS^FS^XZ")));
                device.WaitFor("permission asked");
                device.Run("grant");
                Assert.Contains("\"Success\":true", device.WaitFor("FirePrintCallback"));
                Assert.Contains("^XA^FDover LinkOS^FS^XZ", printer.Received);
            }
        }

        [Fact]
        public void PrintCodeForAnotherPrinterIsRefused()
        {
            using (var server = new TestServer())
            using (var printer = new TestPrinter())
            using (var device = new TestDevice(printerEndpoint: printer.Endpoint))
            {
                device.AddSite(server.Root);
                int port = int.Parse(printer.Endpoint.Split(':')[1]);

                // The code is licensed for the port after the printer's own, for example 5001
                // while printing to 5000. The device must fail to decode it and send nothing.
                string screen = Print(device, server, IpPrinter(port.ToString()), IpPrinter((port + 1).ToString()), "^XA^FDnot here^FS^XZ");
                Assert.Contains("\"Success\":false", screen);
                Assert.Contains("Failed to decode license information", screen);
                Assert.DoesNotContain("not here", printer.Received);
            }
        }

        [Fact]
        public void GetLinkOSPrintersFindsTheNetworkAndBluetoothPrinters()
        {
            using (var server = new TestServer())
            using (var printer = new TestPrinter())
            using (var device = new TestDevice(printerEndpoint: printer.Endpoint))
            {
                device.AddSite(server.Root);
                device.Run("call GetLinkOSPrinters");
                device.WaitFor("permission asked");
                device.Run("grant");
                // The network address and the Bluetooth address must both appear in the one
                // callback line.
                string line = JsLine(device.WaitFor("FireGetLinkOSPrintersCallback"), "js: FireGetLinkOSPrintersCallback(");
                Assert.Contains("127.0.0.1", line);
                Assert.Contains(TestDevice.PrinterAddress, line);
            }
        }

        [Fact]
        public void UploadHandsThePageTheChosenFileOrNone()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                device.AddSite(server.Root);
                // The chosen file sits in the device's directory. Only its existence matters, not
                // its content.
                string file = Path.Combine(device.Directory, "label.png");
                File.WriteAllText(file, "image");

                Assert.Contains("picker open", device.Run("upload"));
                Assert.Contains("page received file: file://", device.Run("choose " + file));
                Assert.Contains("picker open", device.Run("upload"));
                Assert.Contains("page received file: (none)", device.Run("choose cancel"));
            }
        }

        [Fact]
        public void BackGoesBackInThePageHistoryThenLeaves()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                // The bracket after the address holds the page's load status.
                Assert.Contains("web: " + server.Root + "PrintPortal [", device.AddSite(server.Root));
                Assert.Contains("  link [Labels]", device.Screen);
                Assert.Contains("web: " + server.Root + "PrintPortal/Labels [", device.Run("tap Labels"));
                Assert.Contains("web: " + server.Root + "PrintPortal [", device.Run("back"));
                // Back at the site root leaves the app rather than navigating.
                Assert.StartsWith("? the activity finished", device.Run("back"));
            }
        }

        private static string IpPrinter(string port)
        {
            // For an IP printer, PortValue joins the address and the port with "|".
            return "{\"PortType\":\"ip\",\"PortValue\":\"127.0.0.1|" + port + "\",\"ClientPrintType\":\"direct\",\"ServerPrinterModelName\":\"ZT410\",\"PrinterName\":\"P\"}";
        }

        /// <summary>
        /// Licenses the code's printer, has the server make the code, prints to the target printer and waits for the answer.
        /// </summary>
        private static string Print(TestDevice device, TestServer server, string target, string codePrinter, string data)
        {
            // The license is made for codePrinter but the job is sent to target. When the two
            // differ, the device must refuse the code.
            device.Run("call ClientPrint " + WithCode(target, MakeCode(server, License(device, codePrinter), data)));
            return device.WaitFor("FirePrintCallback");
        }

        private static string License(TestDevice device, string printer)
        {
            return Answer(device.Run("call CreatePrintLicense " + printer), "CreatePrintLicense");
        }

        private static string MakeCode(TestServer server, string license, string data)
        {
            using (var http = new HttpClient())
            {
                // Result blocks until the POST completes. EnsureSuccessStatusCode throws on any
                // non-success status before the body is read.
                var response = http.PostAsJsonAsync(new Uri(server.Root, "API/PrintCode"), new { License = license, Data = data }).Result;
                return response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("PrintCode").GetString();
            }
        }

        private static string WithCode(string printer, string code)
        {
            // TrimEnd drops the final brace so PrintCode can be added as one more property. The
            // code goes in unescaped, so it must hold no quote or backslash.
            return printer.TrimEnd('}') + ",\"PrintCode\":\"" + code + "\"}";
        }

        private static string JsLine(string screen, string start)
        {
            // Lines are trimmed before the prefix test, so indentation on the screen does not
            // matter. NotNull fails when no line matches.
            string line = screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(start));
            Assert.NotNull(line);
            return line;
        }

        /// <summary>
        /// The first value a native function answered, from js: NativeFuncCallback("NAME",[...]);
        /// </summary>
        private static string Answer(string screen, string name)
        {
            string prefix = "js: NativeFuncCallback(\"" + name + "\",";
            string line = JsLine(screen, prefix);
            // Cuts away the prefix and the closing two characters ");", leaving the JSON array.
            // For example, js: NativeFuncCallback("CreatePrintLicense",["x"]); becomes ["x"].
            string values = line.Substring(prefix.Length, line.Length - prefix.Length - 2);
            // GetString throws unless the first element is a JSON string.
            return JsonDocument.Parse(values).RootElement[0].GetString();
        }
    }
}
