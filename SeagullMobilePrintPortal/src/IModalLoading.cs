/*
 * Contract for showing and hiding a modal loading indicator.
 */
namespace Seagull.Mobile.PrintPortal
{
	public interface IModalLoading
	{
		void Show();
		void Hide();
	}
}
