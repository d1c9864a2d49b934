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
    private readonly IZipCacheService _zipCache;
    private readonly IWindowService _windows;

    public MainPage(MainPageViewModel vm, IZipCacheService zipCache, IWindowService windows)
    {
        InitializeComponent();
        BindingContext = vm;
        _zipCache = zipCache;
        _windows = windows;
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        if (Parent is Window window)
            window.Destroying += OnMainWindowDestroying;
    }

    private void OnMainWindowDestroying(object? sender, EventArgs e)
    {
        _windows.CloseAllViewers();
        _zipCache.CleanupAll();
    }

    /// <summary>
    /// Selects how a preview plays a track: from the start as usual, or only its ending to check
    /// how it finishes.
    /// </summary>
    private enum PreviewPlayMode
    {
        Normal,
        /// <summary>
        /// Plays just the ending of the track.
        /// </summary>
        TailCheck
    }
}
