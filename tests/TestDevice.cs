using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using AndroidDevice;
using Microsoft.AspNetCore.Builder;
using Printer;
using Xunit;

// Xamarin.Forms keeps the running app in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seagull.Mobile.PrintPortal.Tests
{
    /// <summary>
    /// A phone with its own device file and storage, started as the device stand-in starts it.
    /// </summary>
    public sealed class TestDevice : IDisposable
    {
        public const string PrinterAddress = "AC:3F:A4:10:20:30";
        public const string PrinterName = "Label Printer";

        public TestDevice(string printerEndpoint = null, bool bluetoothEnabled = true, string directory = null)
        {
            Directory = directory ?? System.IO.Directory.CreateTempSubdirectory("phone").FullName;
            string deviceFile = Path.Combine(Directory, "device.json");
            File.WriteAllText(deviceFile, JsonSerializer.Serialize(new
            {
                DataDirectory = "data",
                Bluetooth = new
                {
                    Present = true,
                    Enabled = bluetoothEnabled,
                    Devices = new object[]
                    {
                        new { Name = PrinterName, Address = PrinterAddress, MajorClass = "Imaging", DeviceClass = "ImagingPrinter", Endpoint = printerEndpoint },
                        new { Name = "Phone", Address = "5C:F9:38:A1:B2:C3", MajorClass = "Phone", DeviceClass = "PhoneSmart" }
                    }
                },
                Network = printerEndpoint == null ? new string[0] : new[] { printerEndpoint },
                GrantedPermissions = new string[0]
            }));
            // A new phone is a new app process: nothing is left of an earlier discovery.
            LinkOSPrinterDiscoverer.DiscoveredPrinters = null;
            Phone = new Phone(deviceFile);
            Screen = Phone.Start();
        }

        public string Directory { get; }
        public Phone Phone { get; }
        public string Screen { get; private set; }

        /// <summary>
        /// Runs the commands in order and keeps the last screen.
        /// </summary>
        public string Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                Screen = Phone.Run(command);
            }
            return Screen;
        }

        /// <summary>
        /// Adds a site of a server with one folder and no sign-in through the first-run wizard; it opens at once.
        /// </summary>
        public string AddSite(Uri root)
        {
            return Run("type EntrySiteRootURI " + root, "tap Next", "tap Finish");
        }

        /// <summary>
        /// Waits, a second at a time, until the screen shows the text.
        /// </summary>
        public string WaitFor(string text, int seconds = 30)
        {
            for (int i = 0; i < seconds && !Screen.Contains(text); i++)
            {
                Screen = Phone.Run("wait 1");
            }
            Assert.Contains(text, Screen);
            return Screen;
        }

        public void Dispose()
        {
            Phone.Quit();
            Phone.Dispose();
        }
    }

    /// <summary>
    /// The printer stand-in on a free loopback port, writing to a file of its own.
    /// </summary>
    public sealed class TestPrinter : IDisposable
    {
        private readonly PrinterStandIn _printer;

        public TestPrinter(string languages = "zpl", bool zplSettable = true, string fault = null)
        {
            OutPath = Path.GetTempFileName();
            _printer = new PrinterStandIn(new IPEndPoint(IPAddress.Loopback, 0), OutPath, languages, zplSettable, fault);
            Endpoint = "127.0.0.1:" + _printer.Start();
        }

        public string OutPath { get; }
        public string Endpoint { get; }
        public string Received => File.ReadAllText(OutPath);

        public void Dispose()
        {
            _printer.Stop();
        }
    }

    /// <summary>
    /// The portal server stand-in on a free loopback port.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly WebApplication _app;

        public TestServer(params string[] settings)
        {
            _app = PrintPortalServer.PortalServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" }.Concat(settings).ToArray());
            _app.StartAsync().GetAwaiter().GetResult();
            Root = new Uri(_app.Urls.First() + "/BarTender/");
        }

        public Uri Root { get; }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
