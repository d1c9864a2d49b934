using System.IO.Compression;
using NAudio.Wave;

namespace MBViewer.Tests;

/// <summary>
/// Makes the WAV files and zips that the tests open, in a temp folder of each test's own.
/// </summary>
internal static class TestFiles
{
    public static string Folder() => Directory.CreateTempSubdirectory("mbviewer-test").FullName;

    /// <summary>A silent 8 kHz, 8-bit mono WAV file of the given length.</summary>
    public static string Wav(string folder, string name, double seconds)
    {
        var path = Path.Combine(folder, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 8, 1));
        var samples = new byte[(int)(8000 * seconds)];
        writer.Write(samples, 0, samples.Length);
        return path;
    }

    /// <summary>A zip holding each named entry, with a WAV file of the given length for .wav entries.</summary>
    public static string Zip(string folder, string name, double wavSeconds, params string[] entries)
    {
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            if (entry.EndsWith(".wav"))
            {
                var wav = Wav(folder, "entry.wav.tmp", wavSeconds);
                zip.CreateEntryFromFile(wav, entry);
                File.Delete(wav);
            }
            else
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(entry);
        }
        return path;
    }
}
