/*
 * Drives the main page as a user would. Each test first writes zips into its own temp folder. The
 * folder picker is answered through an environment variable, and the test clicks OpenButton, then
 * pumps the UI thread until the modal stack is empty. It then checks the view model's items, the
 * viewer windows or the preview seek bar. The Open and Choose helpers hold that order of steps,
 * and Dispose undoes the process-wide picker answer before closing the main window and removing
 * the folder.
 */
using CommunityToolkit.Maui.Storage;
using MBViewer.Controls;
using MBViewer.ViewModels;
using MBViewer.Views;
using Microsoft.UI.Xaml;

namespace MBViewer.Tests;

public class MainPageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, host, page and
    /// view model.
    /// </summary>
    private readonly string _folder = TestFiles.Folder();
    private readonly WindowsHost.Host _host = Program.Start();
    private readonly MainPage _page;
    private readonly MainPageViewModel _vm;

    public MainPageTests()
    {
        _page = _host.MainPage();
        _vm = (MainPageViewModel)_page.BindingContext;
    }

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared here to keep one test's folder answer
        // from reaching the next test.
        Environment.SetEnvironmentVariable(FolderPicker.AnswerVariable, null);
        _host.CloseMainWindow();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Opening_a_folder_lists_the_images_and_audio_of_its_zips_and_reopening_reuses_them()
    {
        TestFiles.Zip(_folder, "1.zip", 1, "a.png", "notes.txt", "b.wav");
        TestFiles.Zip(_folder, "2.zip", 1, "c.webp");

        var listed = Open(_folder);

        // notes.txt is left out, and the entries keep the order of 1.zip followed by 2.zip.
        Assert.Equal(["a.png", "b.wav", "c.webp"], listed.Select(i => i.Name));
        Assert.Equal([true, false, true], listed.Select(i => i.IsImage));
        // The busy page pushed during opening must be gone once Open returns.
        Assert.Empty(_page.Navigation.ModalStack);
        // Opening the same folder again must give the same extracted paths, because the cached
        // extraction is reused.
        Assert.Equal(listed.Select(i => i.Path), Open(_folder).Select(i => i.Path));
    }

    [Fact]
    public void A_cancelled_dialog_or_extraction_keeps_the_list_as_it_was()
    {
        TestFiles.Zip(_folder, "1.zip", 1, "a.png");
        var listed = Open(_folder);

        // A nonexistent folder is given as the picker's answer, and the list must stay as it was.
        Open(Path.Combine(_folder, "missing"));
        Assert.Equal(listed, _vm.Items);

        var other = Directory.CreateDirectory(Path.Combine(_folder, "other")).FullName;
        // Two zips are used so that the busy page is still up when Cancel is clicked.
        TestFiles.Zip(other, "1.zip", 1, "b.png");
        TestFiles.Zip(other, "2.zip", 1, "c.png");
        Environment.SetEnvironmentVariable(FolderPicker.AnswerVariable, other);
        _page.FindByName<Button>("OpenButton").SendClicked();
        // The busy page must already be on the modal stack as soon as the click returns, with no
        // pumping in between.
        var busy = Assert.IsType<BusyWaitPage>(_page.Navigation.ModalStack.Single());
        busy.FindByName<Button>("CancelButton").SendClicked();
        _host.Until(() => _page.Navigation.ModalStack.Count == 0);

        Assert.Equal(listed, _vm.Items);
    }

    [Fact]
    public void Choosing_two_images_opens_one_viewer_that_shows_the_second()
    {
        TestFiles.Zip(_folder, "1.zip", 1, "a.png", "b.png");
        var listed = Open(_folder);
        var itemsView = _page.FindByName<CollectionView>("ItemsView");

        itemsView.SelectedItem = listed[0];
        // The second selection switches the open viewer rather than adding one, so only the main
        // window and one viewer exist.
        itemsView.SelectedItem = listed[1];

        Assert.Equal(2, _host.Application.Windows.Count);
        Assert.Same(listed[1], _host.Application.Windows[1].Page!.BindingContext);
        Assert.Same(listed[1], _vm.SelectedItem);
    }

    [Fact]
    public void Audio_previews_its_tail_or_the_whole_track_from_where_the_seek_bar_is_clicked()
    {
        TestFiles.Zip(_folder, "1.zip", 12, "song.wav");
        var seek = Choose(Open(_folder)[0]);
        var surface = (UIElement)seek.Content.Handler!.PlatformView!;
        // The 12 s WAV sets Maximum to 12, checked to 3 decimal places.
        Assert.Equal(12, seek.Maximum, 3);

        _page.FindByName<Switch>("TailCheckSwitch").IsToggled = true;
        // With the tail check on, both the highlight and the clamp run from 2 to 12 s, the last 10
        // s of the track.
        Assert.Equal((2.0, 12.0, 2.0, 12.0), (seek.HighlightStart, seek.HighlightEnd, seek.ClampStart, seek.ClampEnd));
        _page.FindByName<Button>("PlayButton").SendClicked();
        // Playback starts at the clamp start, 2 s, and should have moved less than 1 s by the time
        // the wait ends.
        _host.Until(() => seek.Value != 2);
        Assert.InRange(seek.Value, 2, 3);
        // A press left of the track is clamped up to ClampStart, 2.
        surface.PressPointer(0, 10);
        Assert.Equal(2, seek.Value, 6);
        surface.ReleasePointer(0, 10);
        _page.FindByName<Button>("StopButton").SendClicked();

        _page.FindByName<Switch>("TailCheckSwitch").IsToggled = false;
        // Turning the tail check off removes the clamp, which becomes NaN, and puts the value back
        // to 0.
        Assert.True(double.IsNaN(seek.ClampStart));
        Assert.Equal(0, seek.Value);
        // The track is inset equally on both sides, so a press at half the width maps to half of
        // 12, which is 6 s.
        surface.PressPointer(seek.Width / 2, 10);
        surface.ReleasePointer(seek.Width / 2, 10);
        _page.FindByName<Button>("PlayButton").SendClicked();
        _host.Until(() => seek.Value != 6);
        Assert.InRange(seek.Value, 6, 7);
        Assert.Equal("再生中", _page.FindByName<Label>("PreviewStatusLabel").Text);
    }

    [Fact]
    public void The_preview_shows_stopped_when_the_track_ends()
    {
        TestFiles.Zip(_folder, "1.zip", 0.3, "short.wav");
        Choose(Open(_folder)[0]);
        var status = _page.FindByName<Label>("PreviewStatusLabel");

        _page.FindByName<Button>("PlayButton").SendClicked();
        Assert.Equal("再生中", status.Text);

        // The 0.3 s track ends well within the 10 s wait.
        _host.Until(() => status.Text == "停止中");
    }

    private List<MainPageViewModel.ThumbItem> Open(string folder)
    {
        Environment.SetEnvironmentVariable(FolderPicker.AnswerVariable, folder);
        _page.FindByName<Button>("OpenButton").SendClicked();
        _host.Until(() => _page.Navigation.ModalStack.Count == 0);
        return _vm.Items.ToList();
    }

    private SeekSlider Choose(MainPageViewModel.ThumbItem item)
    {
        var seek = _page.FindByName<SeekSlider>("PreviewSeek");
        _page.FindByName<CollectionView>("ItemsView").SelectedItem = item;
        // Maximum moving off 1 shows that the chosen track has been loaded into the seek bar.
        _host.Until(() => seek.Maximum != 1);
        return seek;
    }
}
