// Stand-in for the PCLStorage package, which is not served here: the local storage is a real
// folder (SelroRo) under the user's local application data; only the members the app calls.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption
    {
        OpenIfExists
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public Folder LocalStorage
        {
            get { return new Folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SelroRo")); }
        }
    }

    public class Folder
    {
        readonly string path;

        public Folder(string path)
        {
            this.path = path;
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// These calls do their disk work synchronously and return finished tasks, where PCLStorage
        /// runs them off the calling thread.
        /// </summary>
        public Task<Folder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            return Task.FromResult(new Folder(Path.Combine(path, name)));
        }

        public Task<LocalFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            string file = Path.Combine(path, name);
            if (!File.Exists(file))
            {
                File.WriteAllText(file, "");
            }
            return Task.FromResult(new LocalFile(file));
        }
    }

    public class LocalFile
    {
        readonly string path;

        public LocalFile(string path)
        {
            this.path = path;
        }

        public Task<string> ReadAllTextAsync()
        {
            return Task.FromResult(File.ReadAllText(path));
        }

        public Task WriteAllTextAsync(string contents)
        {
            File.WriteAllText(path, contents);
            return Task.CompletedTask;
        }
    }
}
