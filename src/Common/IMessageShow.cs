/*
 * Contract for showing a single text message to the user.
 */
namespace SelroRo.Common
{
    public interface IMessageShow
    {
        void showMessage(string message);
    }
}
