/*
 * Contract for taking a picture with a string argument and returning a CameraResult
 * asynchronously.
 */
using System.Threading.Tasks;
namespace SelroRo.Common
{
    public interface ICameraProvider
    {
        Task<CameraResult> TakePictureAsync(string adr);
    }
}
