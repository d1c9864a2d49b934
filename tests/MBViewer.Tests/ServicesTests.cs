/*
 * Tests the zip cache and the window service, taken from the service container of a freshly
 * started host. The cache tests cover which entries are extracted, whether the cached list is
 * reused, and that a cancelled extraction leaves nothing cached. The window tests open viewers
 * through the service and check how TrySwitchLastViewerTo behaves before, during and after a
 * viewer window exists. Closing the main window must also close the viewers and delete the
 * extracted files.
 */
using MBViewer.Services;
using MBViewer.ViewModels;
using MBViewer.Views;

namespace MBViewer.Tests;

public class ServicesTests : IDisposable
{
    /// <summary>
    /// The comparer ignores case, so "b.JPG" matches ".jpg".
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".wav" };
    private readonly string _folder = TestFiles.Folder();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Only_allowed_entries_are_extracted_and_a_second_call_comes_from_the_cache()
    {
        var host = Program.Start();
        var zipCache = host.Services.GetRequiredService<IZipCacheService>();
        var zip = TestFiles.Zip(_folder, "set.zip", 1, "a.png", "b.JPG", "c.wav", "d.txt", "sub/a.png");

        var files = host.Await(zipCache.GetOrExtractAsync(zip, Allowed));

        // d.txt is dropped, the nested entry keeps its full name, and the order follows the zip.
        Assert.Equal(["a.png", "b.JPG", "c.wav", "sub/a.png"], files.Select(f => f.EntryName));
        // TestFiles writes each non-WAV entry's name as its content, so this text proves the file
        // came from sub/a.png and not from the root a.png.
        Assert.Equal("sub/a.png", File.ReadAllText(files[3].FilePath));
        // The second call must return the very same list instance.
        Assert.Same(files, host.Await(zipCache.GetOrExtractAsync(zip, Allowed)));
    }

    [Fact]
    public void A_cancelled_extraction_leaves_nothing_cached()
    {
        var host = Program.Start();
        var zipCache = host.Services.GetRequiredService<IZipCacheService>();
        var zip = TestFiles.Zip(_folder, "set.zip", 1, "a.png");

        // The token is cancelled before the call starts.
        var cancelled = zipCache.GetOrExtractAsync(zip, Allowed, new CancellationToken(canceled: true));
        Assert.ThrowsAny<OperationCanceledException>(() => host.Await(cancelled));

        // A later call with no token extracts the single entry afresh.
        Assert.Single(host.Await(zipCache.GetOrExtractAsync(zip, Allowed)));
    }

    [Fact]
    public void Viewers_open_in_windows_and_the_last_one_switches_to_the_chosen_item()
    {
        var host = Program.Start();
        var windows = host.Services.GetRequiredService<IWindowService>();
        var vm = host.Services.GetRequiredService<MainPageViewModel>();
        // ThumbItem takes a name, a path and whether the item is an image; these files are never
        // created.
        var first = new MainPageViewModel.ThumbItem("a.png", Path.Combine(_folder, "a.png"), true);
        var second = new MainPageViewModel.ThumbItem("b.png", Path.Combine(_folder, "b.png"), true);
        // With no viewer open there is nothing to switch, so the call returns false.
        Assert.False(windows.TrySwitchLastViewerTo(first));

        vm.SelectedItem = first;
        windows.OpenViewer(vm);
        // Windows[0] is the main window, so the viewer is at index 1.
        var viewer = Assert.IsType<ViewerPage>(host.Application.Windows[1].Page);
        Assert.Equal("a.png", viewer.Title);

        Assert.True(windows.TrySwitchLastViewerTo(second));
        Assert.Equal("b.png", viewer.Title);
        Assert.Equal(second.Path, ((FileImageSource)viewer.FindByName<Image>("ViewerImage").Source).File);

        host.Application.CloseWindow(viewer.Window);
        Assert.Single(host.Application.Windows);
        // Once its window is closed, the viewer no longer counts as the last one.
        Assert.False(windows.TrySwitchLastViewerTo(first));
    }

    [Fact]
    public void Closing_the_main_window_closes_the_viewers_and_deletes_the_cache()
    {
        var host = Program.Start();
        var zip = TestFiles.Zip(_folder, "set.zip", 1, "a.png");
        var extracted = host.Await(host.Services.GetRequiredService<IZipCacheService>().GetOrExtractAsync(zip, Allowed));
        var vm = host.Services.GetRequiredService<MainPageViewModel>();
        vm.SelectedItem = new MainPageViewModel.ThumbItem("a.png", extracted[0].FilePath, true);
        host.Services.GetRequiredService<IWindowService>().OpenViewer(vm);
        Assert.Equal(2, host.Application.Windows.Count);

        host.CloseMainWindow();

        Assert.Empty(host.Application.Windows);
        // The extracted file is deleted together with the cache.
        Assert.False(File.Exists(extracted[0].FilePath));
    }
}
