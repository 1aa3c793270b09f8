/*
 * Contract for scanning a code and returning its text asynchronously.
 */
using System.Threading.Tasks;

namespace SelroRo.Common
{
    public interface IScan
    {
        Task<string> ScanCode();
    }
}
