/*
 * Drives the app's screens through TestDevice commands such as "type", "tap", "toggle", "pick" and
 * "menu", and checks the returned screen text for element names, label texts and loaded "web:"
 * addresses. Covered are the add-site wizard and its validation, site management behind a
 * password, the settings page, the about alert, and reloading a site that was down. Persistence is
 * tested by starting a second TestDevice on the first one's Directory, which must show the saved
 * site at once.
 */
using System;
using Seagull.Mobile.PrintPortal.Properties;
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class SiteJobTests
    {
        /// <summary>
        /// The sign-in script the page receives with the saved credentials. It is expected exactly
        /// once for each load.
        /// </summary>
        private const string SignIn = "js: SubmitAuthentication(\"user\",\"pw\");";

        // The first line of a text, which the screen shows as the start of a label.
        private static string FirstLine(string text)
        {
            // Splits on '\n' and trims '\r', so text with Windows line endings gives the same
            // first line.
            return text.Split('\n')[0].TrimEnd('\r');
        }

        [Fact]
        public void WizardSavesASiteThatOpensSignedInOnceAndAgainAfterRestart()
        {
            using (var server = new TestServer("--Authentication", "true", "--Folders", "Labels,Shipping"))
            {
                // The address opened when both sign-in and the default folder are on.
                string web = "web: " + server.Root + "Account/Login?ReturnUrl=../PrintPortal/Shipping";
                string directory;
                using (var first = new TestDevice())
                {
                    directory = first.Directory;
                    // Wizard steps in order are address, name, sign-in credentials, then default
                    // folder. Index 1 picks the second of "Labels,Shipping", that is Shipping.
                    first.Run("type EntrySiteRootURI " + server.Root, "tap Next", "type EntrySiteName Main", "tap Next",
                        "toggle SwitchEnableAutoAuthentication", "type EntryUserName user", "type EntryPassword pw", "tap Next",
                        "toggle SwitchSpecifyDefaultRootFolder", "pick RootFolderPicker 1");
                    Assert.Contains("selected: Shipping", first.Screen);
                    string opened = first.Run("tap Finish");
                    Assert.Contains("== Main ==", opened);
                    Assert.Contains(web, opened);
                    // The number of split pieces minus one counts the occurrences of SignIn, which
                    // must be exactly one.
                    Assert.Equal(1, opened.Split(SignIn).Length - 1);
                    // "wait 1" lets time pass, and no second sign-in may be submitted in it.
                    Assert.DoesNotContain("SubmitAuthentication", first.Run("wait 1"));
                }
                // The new device reuses the saved directory and must open the site signed in
                // without the wizard.
                using (var second = new TestDevice(directory: directory))
                {
                    Assert.Contains("== Main ==", second.Screen);
                    Assert.Contains(web, second.Screen);
                    Assert.Contains(SignIn, second.Screen);
                }
            }
        }

        [Fact]
        public void WizardRefusesBadAddressesAndNames()
        {
            using (var server = new TestServer())
            using (var old = new TestServer("--Build", "3000"))
            using (var device = new TestDevice())
            {
                // Next with an empty address gives the bad-address message.
                Assert.Contains("label SiteURIValidationError \"" + AppResources.AddSiteValidationErrorBadURI, device.Run("tap Next"));
                // Nothing listens on this loopback address, so the wizard reports that it could
                // not connect.
                Assert.Contains(FirstLine(AppResources.AddSiteValidationErrorCouldntConnect),
                    device.Run("type EntrySiteRootURI http://127.0.0.1:1/BarTender/", "tap Next"));
                Assert.Contains(FirstLine(AppResources.AddSiteValidationErrorTooOld), device.Run("type EntrySiteRootURI " + old.Root, "tap Next"));
                device.Run("type EntrySiteRootURI " + server.Root, "tap Next");
                Assert.Contains("label SiteNameValidationError \"" + AppResources.SiteNameValidationError, device.Run("type EntrySiteName ", "tap ButtonNext"));
                Assert.Contains("web: " + server.Root, device.Run("type EntrySiteName Main", "tap Finish"));

                // Adding a second site named "Main" is refused as a duplicate.
                device.Run("menu", "tap Sites", "tap Manage", "tap Add", "type EntrySiteRootURI " + server.Root, "tap Next");
                Assert.Contains("label SiteNameValidationError \"" + AppResources.SiteNameDuplicateError, device.Run("type EntrySiteName Main", "tap ButtonNext"));
            }
        }

        [Fact]
        public void SitesAreManagedBehindThePasswordEditedAndRemoved()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                device.AddSite(server.Root);
                device.Run("menu", "tap Settings", "toggle SwitchEnableManageSitePassword", "type EntryManageSitePassword 1234", "tap Save");
                // With a manage password set, Manage asks for it first.
                Assert.Contains("entry PasswordEntry", device.Run("menu", "tap Sites", "tap Manage"));
                Assert.Contains("label PasswordEntryValidationError \"" + AppResources.RequirePasswordManageSitesValidationError,
                    device.Run("type PasswordEntry 1", "tap Continue"));
                // Cancel goes back to the site list without the management buttons.
                string list = device.Run("tap Cancel");
                Assert.Contains("list SitePickerListView", list);
                Assert.DoesNotContain("[Add]", list);
                string manage = device.Run("tap Manage", "type PasswordEntry 1234", "tap Continue");
                Assert.Contains("button [Add]", manage);
                Assert.Contains("button ButtonEdit", manage);
                Assert.Contains("button ButtonRemove", manage);

                // The edit page opens with the stored address filled in.
                Assert.Contains("entry EntrySiteRootURI \"" + server.Root + "\"", device.Run("tap Print Portal", "tap ButtonEdit"));
                list = device.Run("tap Next", "type EntrySiteName Renamed", "tap ButtonNext");
                // List rows have the form "  - name | address". The rename replaces the old row
                // rather than adding one.
                Assert.Contains("  - Renamed | " + server.Root, list);
                Assert.DoesNotContain("Print Portal |", list);
                list = device.Run("tap Renamed", "tap ButtonRemove");
                // After removal, no site rows remain.
                Assert.DoesNotContain("  - ", list);
            }
        }

        [Fact]
        public void ASiteThatIsDownOffersTryAgainWhichLoadsItOnceItIsUp()
        {
            // The first device saves the site while the server runs. The server is gone before the
            // second device starts, so the saved site fails to load.
            string directory;
            Uri root;
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                directory = device.Directory;
                root = server.Root;
                device.AddSite(root);
            }
            using (var device = new TestDevice(directory: directory))
            {
                Assert.Contains(AppResources.SiteFailedToLoadMessage, device.Screen);
                Assert.Contains("[" + AppResources.TryAgain + "]", device.Screen);
                // The new server is put on the saved port so the stored root address reaches it.
                using (new TestServer("--urls", "http://127.0.0.1:" + root.Port))
                {
                    string screen = device.Run("tap " + AppResources.TryAgain);
                    Assert.Contains("web: " + root + "PrintPortal [200 OK]", screen);
                    Assert.DoesNotContain(AppResources.SiteFailedToLoadMessage, screen);
                }
            }
        }

        [Fact]
        public void SettingsPageRefusesAnEmptyPasswordDropsOnCancelAndKeepsOnSave()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                device.AddSite(server.Root);
                // Enabling the password with an empty entry is refused, and the switch stays on
                // until Cancel.
                string refused = device.Run("menu", "tap Settings", "toggle SwitchEnableManageSitePassword", "tap Save");
                Assert.Contains("label ManageSitePasswordValidationError \"" + AppResources.RequirePasswordManageSitesValidationError, refused);
                Assert.Contains("switch SwitchEnableManageSitePassword on", refused);
                device.Run("tap Cancel");
                // Cancel discarded the toggle, so the switch reads off again.
                Assert.Contains("switch SwitchEnableManageSitePassword off", device.Run("menu", "tap Settings"));
                // A valid password saves and returns to the web page, and the switch stays on
                // afterwards.
                Assert.Contains("web: ", device.Run("toggle SwitchEnableManageSitePassword", "type EntryManageSitePassword 1234", "tap Save"));
                Assert.Contains("switch SwitchEnableManageSitePassword on", device.Run("menu", "tap Settings"));
            }
        }

        [Fact]
        public void AboutShowsTheAlertUntilOk()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice())
            {
                device.AddSite(server.Root);
                string about = device.Run("menu", "tap About");
                Assert.Contains("alert: " + AppResources.AboutPrintPortalMobile, about);
                Assert.Contains(AppResources.SeagullScientific2016, about);
                // The alert stays on screen until OK is tapped.
                Assert.DoesNotContain("alert:", device.Run("tap " + AppResources.OK));
            }
        }
    }
}
