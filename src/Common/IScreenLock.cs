/*
 * Contract for switching a screen lock on or off by a boolean.
 */
namespace SelroRo.Common
{
    public interface IScreenLock
    {
        void setScreen(bool lockScreen);
    }
}
