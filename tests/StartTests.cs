/*
 * Checks that a new device starts on the first-run wizard, asking for the site root URI with Back
 * disabled.
 */
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartOpensTheWizardWithBackDisabled()
        {
            // Creating the device starts the phone and sets Screen to its first screen; disposing
            // it quits the phone.
            using (var device = new TestDevice())
            {
                Assert.Contains("entry EntrySiteRootURI", device.Screen);
                Assert.Contains("button ButtonBack [Back] (disabled)", device.Screen);
            }
        }
    }
}
