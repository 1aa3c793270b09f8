/*
 * Contract for file access by path: read bytes, delete, check existence, create directories and
 * get the personal folder.
 */
namespace SelroRo.Common
{
    public interface IFileSystem
    {
        byte[] ReadAllByteS(string path);
        void DeleteFile(string path);
        bool FileExits(string path);
        string GetPersonalFolder();
        void CreateDirectory(string path);
    }
}
