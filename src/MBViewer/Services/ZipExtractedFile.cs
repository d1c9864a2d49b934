namespace MBViewer.Services
{
    /// <summary>
    /// One extracted zip entry: its name in the zip and the path of the extracted file.
    /// </summary>
    public sealed record ZipExtractedFile(string EntryName, string FilePath);
}
