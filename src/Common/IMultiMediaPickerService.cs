/*
 * Contract for picking one or several media files, reporting each pick through OnMediaPicked and
 * the full list through OnMediaPickedCompleted, with Clean for clearing picker state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace SelroRo.Common
{
    public interface IMultiMediaPickerService
    {
        event EventHandler<MediaFile> OnMediaPicked;
        event EventHandler<IList<MediaFile>> OnMediaPickedCompleted;

        Task<IList<MediaFile>> PickPhotosAsync();
        Task<MediaFile> PickPhotoAsync();
        void Clean();
    }
}
