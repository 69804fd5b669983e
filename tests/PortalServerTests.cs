/*
 * Checks PrintPortalSite against TestServers started with command-line style settings.
 * ValidateSiteRootUri classifies a site by product name and build. GetInitialBrowseURI builds the
 * first address to open from the folder and sign-in flags. ClosedPortRoot supplies a loopback root
 * that nothing listens on, for the unreachable cases. A round trip through the server's
 * API/PrintCode and BTPrintLicenseSupport shows that a code the server makes decodes on the device
 * side.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using Results = Seagull.Mobile.PrintPortal.PrintPortalSite.AddressTestResults;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class PortalServerTests
    {
        [Fact]
        public async Task SiteAddressIsValidatedByProductAndBuild()
        {
            using var device = new TestDevice();
            Assert.Equal(Results.Success, await Validate());
            // With --Build 3000 the site is classed TooOld, and a different product name makes it
            // Invalid.
            Assert.Equal(Results.TooOld, await Validate("--Build", "3000"));
            Assert.Equal(Results.Invalid, await Validate("--ProductName", "Other"));

            // An unreachable site gives Invalid rather than throwing.
            Assert.Equal(Results.Invalid, await PrintPortalSite.ValidateSiteRootUri(new Uri(ClosedPortRoot())));
        }

        [Fact]
        public async Task InitialBrowseAddressFollowsFolderAndSignInSettings()
        {
            using var device = new TestDevice();
            using var server = new TestServer("--Folders", "Labels,Shipping", "--Authentication", "true");
            string root = server.Root.ToString();

            // Sign-in puts "Account/Login?ReturnUrl=../" before the portal path, and the default
            // folder adds "/Shipping". With both on, the result is root +
            // "Account/Login?ReturnUrl=../PrintPortal/Shipping".
            Assert.Equal(root + "PrintPortal", await Browse(server, false, false));
            Assert.Equal(root + "Account/Login?ReturnUrl=../PrintPortal", await Browse(server, false, true));
            Assert.Equal(root + "PrintPortal/Shipping", await Browse(server, true, false));
            Assert.Equal(root + "Account/Login?ReturnUrl=../PrintPortal/Shipping", await Browse(server, true, true));

            // Without the site data the folder can't be found: the portal root is browsed.
            string closed = ClosedPortRoot();
            // The default folder is set but cannot be checked against the site, so it is left out
            // of the address.
            var down = new PrintPortalSite { RootSiteURI = new Uri(closed), EnableDefaultRootFolder = true, DefaultRootFolderName = "Shipping" };
            Assert.Equal(closed + "PrintPortal", (await down.GetInitialBrowseURI()).ToString());
        }

        [Fact]
        public async Task PrintCodeFromServerOpensToItsData()
        {
            using var server = new TestServer();
            var licenses = new BTPrintLicenseSupport("hw");
            // The license ties the code to this model, address and port, and the same three are
            // given back when decoding.
            string license = licenses.CreateIPPrintLicense("ZD420", "127.0.0.1", 9100);

            using var http = new HttpClient();
            HttpResponseMessage response = await http.PostAsJsonAsync(new Uri(server.Root, "API/PrintCode"),
                new { License = license, Data = "^XA^FDHello^FS^XZ" });
            response.EnsureSuccessStatusCode();
            string code = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("PrintCode").GetString();

            byte[] data = licenses.ValidateAndDecryptPrintCodeForIPPrinter(code, "ZD420", "127.0.0.1", 9100);
            Assert.Equal("^XA^FDHello^FS^XZ", Encoding.UTF8.GetString(data));
        }

        private static string ClosedPortRoot()
        {
            // Binding port 0 and then stopping leaves a port that nothing listens on, unless
            // another process claims it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/BarTender/";
        }

        private static async Task<Results> Validate(params string[] settings)
        {
            // Each call starts and disposes its own server, so the settings of one check do not
            // carry over to the next.
            using var server = new TestServer(settings);
            return await PrintPortalSite.ValidateSiteRootUri(server.Root);
        }

        private static async Task<string> Browse(TestServer server, bool rootFolder, bool authentication)
        {
            var site = new PrintPortalSite
            {
                RootSiteURI = server.Root,
                EnableDefaultRootFolder = rootFolder,
                EnableAutomaticAuthentication = authentication,
                DefaultRootFolderName = "Shipping"
            };
            return (await site.GetInitialBrowseURI()).ToString();
        }
    }
}
