/*
 * Holds the outcome of taking a picture: an image source, raw bytes and file path.
 */
using Xamarin.Forms;

namespace SelroRo.Common
{
    public class CameraResult
    {
        public ImageSource Picture { set; get; }
        public byte[] bytes { set; get; }
        public string FilePath { set; get; }
    }
}
