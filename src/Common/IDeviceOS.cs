/*
 * Contract exposing three read-only flags that report which device platform is running.
 */
namespace SelroRo.Common
{
    public interface IDeviceOS
    {
        bool isUWP { get; }
        bool isiOS { get; }
        bool isAndroid { get; }

    }
}
