/*
 * Gives each window that CreateWindow builds the injected MainPage and the title MBViewer.
 */
using MBViewer.Views;

namespace MBViewer;

public partial class App : Application
{
    private readonly MainPage _mainPage;

    public App(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(_mainPage) { Title = "MBViewer" };
}
