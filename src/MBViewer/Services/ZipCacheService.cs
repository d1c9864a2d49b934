/*
 * Extracts the entries of a zip whose extensions are allowed into a new folder under one root in
 * the temp folder. It caches the resulting list by the zip's full path, compared without regard to
 * case. Extraction runs on the thread pool. A failed or cancelled extraction deletes its folder
 * and rethrows.
 */
using System.Collections.Concurrent;
using System.IO.Compression;

namespace MBViewer.Services
{
    /// <summary>
    /// Extracts the allowed entries of each zip into a folder of its own under the temp folder and
    /// keeps them until CleanupAll.
    /// </summary>
    public sealed class ZipCacheService : IZipCacheService
    {
        /// <summary>
        /// Each service instance gets its own root, named by a new GUID, so two instances neither
        /// share nor delete each other's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "MBViewer", Guid.NewGuid().ToString("N"));
        private readonly ConcurrentDictionary<string, IReadOnlyList<ZipExtractedFile>> _cache = new(StringComparer.OrdinalIgnoreCase);

        public Task<IReadOnlyList<ZipExtractedFile>> GetOrExtractAsync(string zipPath, HashSet<string> allowedExtensions) =>
            GetOrExtractAsync(zipPath, allowedExtensions, CancellationToken.None);

        public async Task<IReadOnlyList<ZipExtractedFile>> GetOrExtractAsync(string zipPath,
            HashSet<string> allowedExtensions, CancellationToken cancellationToken)
        {
            var key = Path.GetFullPath(zipPath);
            // The key ignores allowedExtensions, so a cached list is returned whatever extensions
            // this call allows.
            if (_cache.TryGetValue(key, out var cached))
                return cached;

            var folder = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            try
            {
                var files = await Task.Run(() => Extract(key, folder, allowedExtensions, cancellationToken), cancellationToken);
                // If two calls extract the same zip at once, GetOrAdd returns the list added first
                // to both, and the other call's folder stays on disk until CleanupAll.
                return _cache.GetOrAdd(key, files);
            }
            catch
            {
                // Extract creates the folder only after the zip opens, so a zip that fails to open
                // leaves no folder to delete.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
                throw;
            }
        }

        public void CleanupAll()
        {
            // Clearing first means later calls extract again instead of returning paths to files
            // that are deleted next.
            _cache.Clear();
            if (Directory.Exists(_root))
                Directory.Delete(_root, recursive: true);
        }

        private static IReadOnlyList<ZipExtractedFile> Extract(string zipPath, string folder,
            HashSet<string> allowedExtensions, CancellationToken cancellationToken)
        {
            var files = new List<ZipExtractedFile>();
            using var archive = ZipFile.OpenRead(zipPath);
            Directory.CreateDirectory(folder);
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Path.GetExtension keeps the dot and the set's own comparer decides case, so the
                // set must hold values like ".png".
                if (!allowedExtensions.Contains(Path.GetExtension(entry.Name)))
                    continue;

                // The entry's folders are dropped and a number keeps same-named entries apart.
                var filePath = Path.Combine(folder, $"{files.Count:D4}_{entry.Name}");
                // The prefix counts extracted files, not entries, so the fourth allowed entry,
                // photo.jpg, becomes 0003_photo.jpg; since the folder is new, ExtractToFile, which
                // throws on an existing file, meets none.
                entry.ExtractToFile(filePath);
                files.Add(new ZipExtractedFile(entry.FullName, filePath));
            }
            return files;
        }
    }
}
