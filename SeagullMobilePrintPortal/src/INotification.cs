/*
 * Contract for showing a notification made of a title and a message.
 */
namespace Seagull.Mobile.PrintPortal
{
	public interface INotification
	{
		void DisplayNotification(string title, string message);
	}
}
