using CommunityToolkit.Maui.Storage;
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
    public MainPage(MainPageViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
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
