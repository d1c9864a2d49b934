/*
 * Checks AudioPlayer against WAV files that TestFiles writes into a per-test folder, which Dispose
 * deletes. The cases are blank and unreadable paths, reuse of a loaded file under a path that
 * differs only in case, clamping of volume and seek, and a single Ended event when playback
 * finishes.
 */
using App.Audio;

namespace MBViewer.Tests;

public class AudioPlayerTests : IDisposable
{
    private readonly string _folder = TestFiles.Folder();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task A_blank_path_loads_nothing()
    {
        using var player = new AudioPlayer();

        Assert.False(await player.LoadFileAsync("  "));
        Assert.False(player.IsLoaded);
    }

    [Fact]
    public async Task A_file_that_cannot_be_read_as_audio_unloads_the_last_one_and_loads_nothing()
    {
        var path = Path.Combine(_folder, "notes.mp3");
        File.WriteAllText(path, "not audio");
        using var player = new AudioPlayer();
        Assert.True(await player.LoadFileAsync(TestFiles.Wav(_folder, "a.wav", 1)));

        Assert.False(await player.LoadFileAsync(path));
        Assert.False(player.IsLoaded);
    }

    [Fact]
    public async Task The_same_path_in_other_case_reuses_the_loaded_node()
    {
        var path = TestFiles.Wav(_folder, "Track.wav", 3);
        using var player = new AudioPlayer();
        Assert.True(await player.LoadFileAsync(path));
        player.Seek(1.5);

        // No file has the upper-case path here, so only the loaded node can answer for it.
        Assert.True(await player.LoadFileAsync(path.ToUpperInvariant()));
        Assert.Equal(1.5, player.PositionSeconds, 3);
    }

    [Fact]
    public async Task Seek_and_volume_are_held_to_their_ranges_and_volume_outlasts_a_load()
    {
        using var player = new AudioPlayer();
        player.Volume = 5;
        Assert.Equal(2.0, player.Volume);
        player.Volume = -1;

        Assert.True(await player.LoadFileAsync(TestFiles.Wav(_folder, "a.wav", 3)));
        // The volume of -1, set before any file was loaded, was held to 0.0 and is kept through
        // the load, just as 5 was held to 2.0.
        Assert.Equal(0.0, player.Volume);
        player.Seek(200);
        // Seeking 200 s into a 3 s file stops at its end, 3.0; seeking -5 then gives 0.0.
        Assert.Equal(3.0, player.PositionSeconds, 3);
        player.Seek(-5);
        Assert.Equal(0.0, player.PositionSeconds);
    }

    [Fact]
    public async Task Ended_is_raised_once_when_the_file_plays_to_its_end()
    {
        using var player = new AudioPlayer();
        Assert.True(await player.LoadFileAsync(TestFiles.Wav(_folder, "short.wav", 0.3)));
        var ended = 0;
        // Ended may arrive on a timer thread rather than the test's, so the count is incremented
        // atomically.
        player.Ended += (_, _) => Interlocked.Increment(ref ended);

        player.Play();
        Assert.True(player.IsPlaying);
        // The 800 ms wait leaves room past the 0.3 s end for the end to be reached and reported.
        await Task.Delay(800);

        Assert.Equal(1, ended);
        Assert.False(player.IsPlaying);
        // After the end, the position rests at the file's length of 0.3 s instead of resetting to
        // zero.
        Assert.Equal(0.3, player.PositionSeconds, 3);
    }
}
