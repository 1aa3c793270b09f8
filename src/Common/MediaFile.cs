/*
 * Describes one picked media item by preview path, file path and image-or-video type.
 */
using System;
namespace SelroRo.Common
{
    public class MediaFile
    {
        public string PreviewPath { get; set; }
        public string Path { get; set; }
        public MediaFileType Type { get; set; }//Image or Video
    }
}
