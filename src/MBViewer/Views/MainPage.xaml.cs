/*
 * Lists the images and audio found in every zip of a chosen folder, opens images in viewer windows
 * and previews audio with a seek bar. Picking a folder runs through RunBusyAsync twice, first for
 * the folder dialog and then for extraction through the zip cache, and the result replaces the
 * view model's items. Choosing audio loads it into the player and applies the play mode, which
 * sets the seek bar's highlight and clamp and moves playback to the mode's start. A 100 ms timer
 * copies the player position to the seek bar except while the user drags it.
 */
using App.Audio;
using CommunityToolkit.Maui.Storage;
using MBViewer.Services;
using MBViewer.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using Windows.Storage;
using Windows.System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Input;

namespace MBViewer.Views;

public partial class MainPage : ContentPage
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3" };
    /// <summary>
    /// Extraction asks for both kinds at once, and each item is later marked as an image or not by
    /// its own extension.
    /// </summary>
    private static readonly HashSet<string> ListedExtensions =
        new(ImageExtensions.Concat(AudioExtensions), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In TailCheck a 95 s track plays from 85 s to 95 s, and a 6 s track plays all of it because
    /// the start is held at 0.
    /// </summary>
    private const double TailCheckSeconds = 10;

    private readonly MainPageViewModel _vm;
    private readonly IZipCacheService _zipCache;
    private readonly IWindowService _windows;
    private readonly AudioPlayer _audio = new();
    private readonly IDispatcherTimer _positionTimer;
    private PreviewPlayMode _playMode = PreviewPlayMode.Normal;
    /// <summary>
    /// True between drag start and drag end, so timer ticks do not move the thumb under the user's
    /// finger.
    /// </summary>
    private bool _seeking;

    public MainPage(MainPageViewModel vm, IZipCacheService zipCache, IWindowService windows)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        _zipCache = zipCache;
        _windows = windows;

        // The timer is started only by Play and stopped by every stop path.
        _positionTimer = Dispatcher.CreateTimer();
        _positionTimer.Interval = TimeSpan.FromMilliseconds(100);
        _positionTimer.Tick += (_, _) =>
        {
            if (!_seeking) PreviewSeek.Value = _audio.PositionSeconds;
        };
        // Ended comes on the audio graph's thread.
        _audio.Ended += (_, _) => MainThread.BeginInvokeOnMainThread(OnPreviewEnded);
        // Sets the status label to the stopped text before any track is loaded.
        ShowPreviewStopped();
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        if (Parent is Window window)
            window.Destroying += OnMainWindowDestroying;
    }

    private void OnMainWindowDestroying(object? sender, EventArgs e)
    {
        // The timer is stopped before the player is disposed so that no later tick reads a
        // disposed player.
        _positionTimer.Stop();
        _audio.Dispose();
        _windows.CloseAllViewers();
        _zipCache.CleanupAll();
    }

    // ---- Open a folder of zips ----
    private async void OnOpenClicked(object? sender, EventArgs e)
    {
        // The dialog cannot be cancelled from the busy page; a cancelled dialog changes nothing.
        var folder = await RunBusyAsync("フォルダを選択中...", allowCancel: false, async _ =>
        {
            var result = await FolderPicker.PickAsync();
            // On a failed or dismissed dialog this returns null, which the caller treats as doing
            // nothing.
            return result.IsSuccessful ? result.Folder!.Path : null;
        });
        if (folder is null) return;

        // A cancelled extraction keeps what was listed before it.
        var items = await RunBusyAsync("展開中...", allowCancel: true, ct => ExtractFolderAsync(folder, ct));
        if (items is null) return;

        _vm.Items.Clear();
        foreach (var item in items)
            _vm.Items.Add(item);
    }

    private async Task<List<MainPageViewModel.ThumbItem>?> ExtractFolderAsync(string folder, CancellationToken ct)
    {
        var items = new List<MainPageViewModel.ThumbItem>();
        // Only zips directly in the folder are read, in name order regardless of case, so "a.zip"
        // comes before "B.zip".
        foreach (var zipPath in Directory.GetFiles(folder, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
        {
            // Cancelling the token makes the cache throw OperationCanceledException, which
            // RunBusyAsync turns into null.
            foreach (var file in await _zipCache.GetOrExtractAsync(zipPath, ListedExtensions, ct))
                items.Add(new(file.EntryName, file.FilePath, ImageExtensions.Contains(Path.GetExtension(file.FilePath))));
        }
        return items;
    }

    /// <summary>
    /// Runs the work behind a BusyWaitPage, which is closed in every case; a cancelled work gives null.
    /// </summary>
    private async Task<T?> RunBusyAsync<T>(string message, bool allowCancel, Func<CancellationToken, Task<T?>> work)
        where T : class
    {
        // The busy page gets this source so its cancel button can signal the work, and it is
        // disposed only after the page is popped.
        using var cts = new CancellationTokenSource();
        await Navigation.PushModalAsync(new BusyWaitPage(message, cts, allowCancel));
        try
        {
            return await work(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // Popping in finally closes the busy page even when the work throws something other
            // than cancellation.
            await Navigation.PopModalAsync();
        }
    }

    // ---- Choose an item ----
    private async void OnItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected entry counts, and an empty selection is ignored.
        if (e.CurrentSelection.FirstOrDefault() is not MainPageViewModel.ThumbItem item) return;

        if (item.IsImage)
        {
            _vm.SelectedItem = item;
            // The last open viewer is reused if it can switch to the item; otherwise a new viewer
            // is opened.
            if (!_windows.TrySwitchLastViewerTo(item))
                _windows.OpenViewer(_vm);
            return;
        }

        // The current preview is stopped first, so a failed load leaves nothing playing.
        ShowPreviewStopped();
        if (!await _audio.LoadFileAsync(item.Path)) return;
        // The maximum must be set before ApplyPlayMode, because the highlight and clamp values are
        // read from the duration.
        PreviewSeek.Maximum = _audio.DurationSeconds;
        ApplyPlayMode();
    }

    // ---- Preview audio ----
    private void OnPlayClicked(object? sender, EventArgs e)
    {
        if (!_audio.IsLoaded) return;
        _audio.Play();
        _positionTimer.Start();
        PreviewStatusLabel.Text = "再生中";
    }

    private void OnStopClicked(object? sender, EventArgs e) => ShowPreviewStopped();

    private void OnPreviewEnded()
    {
        ShowPreviewStopped();
        // Rewinds to the mode's start, so pressing Play again in TailCheck replays the last
        // seconds.
        MoveToPlayStart();
    }

    private void ShowPreviewStopped()
    {
        _audio.Stop();
        _positionTimer.Stop();
        PreviewStatusLabel.Text = "停止中";
    }

    private void OnTailCheckToggled(object? sender, ToggledEventArgs e)
    {
        _playMode = e.Value ? PreviewPlayMode.TailCheck : PreviewPlayMode.Normal;
        ApplyPlayMode();
    }

    /// <summary>
    /// TailCheck holds the seek bar to the last seconds of the track and highlights them; Normal
    /// leaves the whole track free.
    /// </summary>
    private void ApplyPlayMode()
    {
        var tailCheck = _playMode == PreviewPlayMode.TailCheck;
        var duration = _audio.DurationSeconds;
        var start = tailCheck ? Math.Max(0, duration - TailCheckSeconds) : 0;
        PreviewSeek.HighlightStart = start;
        // Normal clears the highlight to 0–0 and passes NaN for both clamp ends.
        PreviewSeek.HighlightEnd = tailCheck ? duration : 0;
        PreviewSeek.ClampStart = tailCheck ? start : double.NaN;
        PreviewSeek.ClampEnd = tailCheck ? duration : double.NaN;
        MoveToPlayStart();
    }

    /// <summary>
    /// Puts the player and the seek bar at the start of what the mode plays.
    /// </summary>
    private void MoveToPlayStart()
    {
        // Reads HighlightStart, so ApplyPlayMode must set it before calling this.
        _audio.Seek(PreviewSeek.HighlightStart);
        PreviewSeek.Value = PreviewSeek.HighlightStart;
    }

    private void OnSeekDragStarted(object? sender, EventArgs e) => _seeking = true;

    private void OnSeekDragCompleted(object? sender, EventArgs e)
    {
        _seeking = false;
        // The player seeks once, on release, to wherever the thumb was left.
        _audio.Seek(PreviewSeek.Value);
    }

    private void OnVolumeChanged(object? sender, ValueChangedEventArgs e) => _audio.Volume = e.NewValue;

    private enum PreviewPlayMode
    {
        Normal,
        TailCheck
    }
}
