/*
 * Contract for opening a gallery, flagged by einzel, and clearing a list of file paths.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace SelroRo.Services
{
    public interface IMediaService
    {
        Task OpenGallery(bool einzel);
        void ClearFiles(List<string> filePaths);
    }
}
