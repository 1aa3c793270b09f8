/*
 * Distinguishes image media from video media for MediaFile.Type.
 */
namespace SelroRo.Common
{
    public enum MediaFileType
    {
        Image,
        Video
    }
}
