/*
 * Shows and hides a progress dialog with the app title and loading text, keeping the open dialog
 * in a field between the two calls.
 */
using Seagull.Mobile.PrintPortal.Droid;
using Android.App;
using Seagull.Mobile.PrintPortal.Properties;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidModalLoading))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Implements the loading modal in the Android context
    /// </summary>
    public class AndroidModalLoading : IModalLoading
    {
        ProgressDialog _dialog = null;

        public void Show()
        {
            _dialog = ProgressDialog.Show(Forms.Context, AppResources.BarTenderPrintPortal, AppResources.LoadingMessage);
        }

        public void Hide()
        {
            // With no open dialog Hide does nothing, and clearing the field makes repeated Hide
            // calls harmless.
            if (_dialog != null)
            {
                _dialog.Hide();
                _dialog = null;
            }
        }
    }
}
