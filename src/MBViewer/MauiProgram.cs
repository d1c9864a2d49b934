/*
 * Builds the MAUI app around App and registers the zip cache, window service, main view model and
 * main page as singletons, so each is created once and shared.
 */
using MBViewer.Services;
using MBViewer.ViewModels;
using MBViewer.Views;

namespace MBViewer;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<IZipCacheService, ZipCacheService>();
        builder.Services.AddSingleton<IWindowService, WindowService>();
        builder.Services.AddSingleton<MainPageViewModel>();
        builder.Services.AddSingleton<MainPage>();

        return builder.Build();
    }
}
