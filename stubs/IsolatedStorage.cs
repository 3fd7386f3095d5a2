// Stand-in for the phone's per-application isolated storage (System.IO.IsolatedStorage.
// IsolatedStorageFile and IsolatedStorageFileStream): under Mono GetUserStoreForApplication()
// throws, as no application identity is there. Each application gets one real folder,
// "IsolatedStorage" beside its program, shared by every part of it as the phone shares it between
// an app and its background agent. Internal, so callers of the library see mscorlib's types.
namespace System.IO.IsolatedStorage
{
    internal class IsolatedStorageFile : IDisposable
    {
        private readonly string folder;

        private IsolatedStorageFile(string folder)
        {
            this.folder = folder;
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IsolatedStorage");
            Directory.CreateDirectory(folder);
            return new IsolatedStorageFile(folder);
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new IsolatedStorageFileStream(Path.Combine(folder, path), mode, access, share);
        }

        public IsolatedStorageFileStream CreateFile(string path)
        {
            return OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        public bool FileExists(string path)
        {
            return File.Exists(Path.Combine(folder, path));
        }

        public void DeleteFile(string path)
        {
            File.Delete(Path.Combine(folder, path));
        }

        public void Dispose()
        {
        }
    }

    internal class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }
    }
}
