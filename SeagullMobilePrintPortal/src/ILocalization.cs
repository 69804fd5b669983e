/*
 * Contract for reporting the culture the user prefers as a CultureInfo.
 */
using System.Globalization;

namespace Seagull.Mobile.PrintPortal
{
    public interface ILocalization
    {
        CultureInfo GetPreferredCulture();
    }
}
