// Part of the phone stand-in: the device services a platform head registers for the app. What a
// person does on the phone (choose images, point at a code, answer a dialog) is asked on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelroRo;
using SelroRo.Common;
using SelroRo.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(Phone.DeviceOS))]
[assembly: Dependency(typeof(Phone.ScreenLock))]
[assembly: Dependency(typeof(Phone.FileSystem))]
[assembly: Dependency(typeof(Phone.CusDialog))]
[assembly: Dependency(typeof(Phone.MediaService))]
[assembly: Dependency(typeof(Phone.MultiMediaPicker))]
[assembly: Dependency(typeof(Phone.CameraProvider))]
[assembly: Dependency(typeof(Phone.Scanner))]

namespace Phone
{
    public class DeviceOS : IDeviceOS
    {
        public bool isUWP => Platform.Os == "uwp";
        public bool isiOS => Platform.Os == "ios";
        public bool isAndroid => Platform.Os == "android";
    }

    public class ScreenLock : IScreenLock
    {
        public void setScreen(bool lockScreen) => Console.WriteLine(lockScreen ? "Bildschirm bleibt an" : "Bildschirm schaltet sich normal ab");
    }

    public class FileSystem : SelroRo.Common.IFileSystem
    {
        public byte[] ReadAllByteS(string path) => File.ReadAllBytes(path);
        public void DeleteFile(string path) => File.Delete(path);
        public bool FileExits(string path) => File.Exists(path);
        public string GetPersonalFolder() => Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }

    public class CusDialog : ICUSDialog
    {
        public event EventHandler answer;

        public void showMessage(string txt, string title) => Console.WriteLine("Meldung " + title + ": " + txt);

        /// <summary>
        /// The dialog opens after the current work, as on Android; its answer comes through the event.
        /// </summary>
        public void showDialog(string txt, string title, int id)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                bool ret = Person.Ask(title + ": " + txt + " (j/n)") == "j";
                answer?.Invoke(this, new DialogArgs { ret = ret, id = id });
            });
        }
    }

    /// <summary>
    /// The gallery copies the chosen images to a temporary folder, as the Android head does.
    /// </summary>
    public class MediaService : IMediaService
    {
        public Task OpenGallery(bool einzel)
        {
            var copies = Gallery.Choose(einzel);
            if (copies.Count > 0)
                MessagingCenter.Send((App)Application.Current, "ImagesSelected", copies);
            return Task.CompletedTask;
        }

        public void ClearFiles(List<string> filePaths) => filePaths.ForEach(File.Delete);
    }

    public class MultiMediaPicker : IMultiMediaPickerService
    {
        List<string> copies = new List<string>();

        public event EventHandler<MediaFile> OnMediaPicked;
        public event EventHandler<IList<MediaFile>> OnMediaPickedCompleted;

        public async Task<IList<MediaFile>> PickPhotosAsync() => Pick(false);

        public async Task<MediaFile> PickPhotoAsync() => Pick(true).FirstOrDefault();

        IList<MediaFile> Pick(bool einzel)
        {
            copies = Gallery.Choose(einzel);
            var files = copies.Select(c => new MediaFile { Path = c, PreviewPath = c, Type = MediaFileType.Image }).ToList();
            files.ForEach(f => OnMediaPicked?.Invoke(this, f));
            OnMediaPickedCompleted?.Invoke(this, files);
            return files;
        }

        public void Clean() => copies.Where(File.Exists).ToList().ForEach(File.Delete);
    }

    static class Gallery
    {
        internal static List<string> Choose(bool einzel)
        {
            string answer = Person.Ask(einzel ? "Galerie: Bilddatei (leer = Abbruch)" : "Galerie: Bilddateien, mit ; getrennt (leer = Abbruch)");
            var copies = new List<string>();
            string folder = Directory.CreateTempSubdirectory("galerie-").FullName;
            foreach (string file in answer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string copy = Path.Combine(folder, copies.Count + "-" + Path.GetFileName(file));
                File.Copy(file, copy);
                copies.Add(copy);
            }
            return copies;
        }
    }

    public class CameraProvider : ICameraProvider
    {
        public async Task<CameraResult> TakePictureAsync(string adr)
        {
            // The camera opens after the caller has gone on, as on a phone.
            await Task.Yield();
            string file = Person.Ask("Kamera: Bilddatei (leer = Abbruch)");
            if (file == "")
                return null;
            return new CameraResult { bytes = File.ReadAllBytes(file), FilePath = file, Picture = ImageSource.FromFile(file) };
        }
    }

    public class Scanner : IScan
    {
        public async Task<string> ScanCode()
        {
            string code = Person.Ask("Scanner: Code (leer = Abbruch)");
            return code == "" ? null : code;
        }
    }
}
