// Stand-in for the phone's device APIs of Xamarin.Essentials (the served package throws off a
// phone): only the members the app calls. What a person does on the phone, granting a right or
// choosing an image, is asked on the console and read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Phone")]

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public static class Permissions
    {
        public class Camera { }
        public class Photos { }
        public class StorageWrite { }
        public class StorageRead { }

        // Nothing is granted at start; the number of refusals of each right, as on Android 11 and later.
        static readonly HashSet<Type> granted = new HashSet<Type>();
        static readonly Dictionary<Type, int> refusals = new Dictionary<Type, int>();

        public static Task<PermissionStatus> CheckStatusAsync<T>()
        {
            return Task.FromResult(granted.Contains(typeof(T)) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public static Task<PermissionStatus> RequestAsync<T>()
        {
            if (!granted.Contains(typeof(T)) && Refusals<T>() < 2)
            {
                if (Person.Ask("Berechtigung " + typeof(T).Name + " erteilen? (j/n)") == "j")
                    granted.Add(typeof(T));
                else
                    refusals[typeof(T)] = Refusals<T>() + 1;
            }
            return CheckStatusAsync<T>();
        }

        public static bool ShouldShowRationale<T>()
        {
            return Refusals<T>() == 1;
        }

        static int Refusals<T>()
        {
            int count;
            refusals.TryGetValue(typeof(T), out count);
            return count;
        }
    }

    public static class DeviceInfo
    {
        // Set by the phone from its argument.
        public static Version Version { get; set; } = new Version(13, 0);
    }

    public static class MediaPicker
    {
        public static bool IsCaptureSupported { get; set; } = true;

        /// <summary>
        /// The chosen image becomes a new temporary file, as a fresh photo would.
        /// </summary>
        public static Task<FileResult> CapturePhotoAsync()
        {
            string file = Person.Ask("Kamera: Bilddatei (leer = Abbruch)");
            if (file == "")
                return Task.FromResult<FileResult>(null);
            string photo = Path.Combine(Path.GetTempPath(), "foto-" + Guid.NewGuid() + Path.GetExtension(file));
            File.Copy(file, photo);
            return Task.FromResult(new FileResult(photo));
        }

        public static Task<FileResult> PickPhotoAsync()
        {
            string file = Person.Ask("Galerie: Bilddatei (leer = Abbruch)");
            return Task.FromResult(file == "" ? null : new FileResult(file));
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(FullPath));
        }
    }

    /// <summary>
    /// The person at the phone, also asked by the phone stand-in.
    /// </summary>
    static class Person
    {
        /// <summary>
        /// The end of input counts as an empty answer.
        /// </summary>
        internal static string Ask(string question)
        {
            Console.Write(question + ": ");
            string answer = (Console.In.ReadLine() ?? "").Trim();
            if (Console.IsInputRedirected)
                Console.WriteLine(answer);
            return answer;
        }
    }
}
