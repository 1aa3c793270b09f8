/*
 * Contract for getting an IP address as a string.
 */
namespace SelroRo.Services
{
    public interface IIPAddressManager
    {
        string GetIPAddress();
    }
}
