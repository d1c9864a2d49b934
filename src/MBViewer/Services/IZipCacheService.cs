/*
 * Contract for getting the entries of a zip archive, filtered by a set of allowed extensions,
 * either from a cache or by extracting them, and for clearing everything it cached.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MBViewer.Services
{
    public interface IZipCacheService
    {
        Task<IReadOnlyList<ZipExtractedFile>> GetOrExtractAsync(string zipPath, HashSet<string> allowedExtensions);
        /// <summary>
        /// This overload accepts a cancellation token; the one above it takes none.
        /// </summary>
        Task<IReadOnlyList<ZipExtractedFile>> GetOrExtractAsync(string zipPath,
            HashSet<string> allowedExtensions, CancellationToken cancellationToken);
        void CleanupAll();
    }
}
