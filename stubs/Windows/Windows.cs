// Stand-in for the WinRT types (Windows.Foundation, Windows.System, Windows.Storage) that MBViewer
// uses. Asynchronous WinRT operations are plain Tasks here.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public readonly record struct Point(double X, double Y);
}

namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0,
        Escape = 27,
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        /// <summary>The file at that path; a missing file throws FileNotFoundException.</summary>
        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            var fullPath = global::System.IO.Path.GetFullPath(path);
            if (!File.Exists(fullPath))
                return Task.FromException<StorageFile>(new FileNotFoundException("The file was not found.", fullPath));
            return Task.FromResult(new StorageFile(fullPath));
        }
    }
}
