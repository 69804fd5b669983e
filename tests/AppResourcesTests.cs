/*
 * Reflects over every public static string property of AppResources and fails, naming the
 * property, if any of them is null or empty.
 */
using System.Linq;
using System.Reflection;
using Seagull.Mobile.PrintPortal.Properties;
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class AppResourcesTests
    {
        [Fact]
        public void EveryKeyResolvesToItsText()
        {
            foreach (var key in typeof(AppResources).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)))
            {
                Assert.False(string.IsNullOrEmpty((string)key.GetValue(null)), key.Name);
            }
        }
    }
}
