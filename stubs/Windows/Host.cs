// Stand-in for the Windows App SDK host of a MAUI app: what it does between the process start and
// the main window, done here with the stand-in dispatcher and handlers. The start program and the
// tests start MBViewer through it.
using Microsoft.Maui.Platform;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace WindowsHost;

public sealed class Host
{
    private Host(UiDispatcher dispatcher, IServiceProvider services, Application application, MauiWindow mainWindow)
    {
        Dispatcher = dispatcher;
        Services = services;
        Application = application;
        MainWindow = mainWindow;
    }

    public UiDispatcher Dispatcher { get; }
    public IServiceProvider Services { get; }
    public Application Application { get; }
    public MauiWindow MainWindow { get; }
    public bool IsMainWindowOpen => Application.Windows.Contains(MainWindow);

    /// <summary>Starts the app on this thread, which becomes its UI thread, and opens its main window.</summary>
    public static Host Start(Func<MauiApp> createMauiApp)
    {
        var dispatcher = new UiDispatcher();
        SynchronizationContext.SetSynchronizationContext(dispatcher);
        DispatcherProvider.SetCurrent(dispatcher);

        var mauiApp = createMauiApp();
        var handlers = mauiApp.Services.GetRequiredService<IMauiHandlersFactory>().GetCollection();
        foreach (var viewType in handlers.Select(d => d.ServiceType).Where(typeof(IView).IsAssignableFrom).Distinct().ToList())
            handlers.AddHandler(viewType, typeof(ViewStandIn));
        handlers.AddHandler<GraphicsView, GraphicsViewStandIn>();
        handlers.AddHandler<Application, ApplicationStandIn>();
        handlers.AddHandler<MauiWindow, WindowStandIn>();

        var context = new MauiContext(mauiApp.Services);
        var application = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        application.DescendantAdded += (_, e) =>
        {
            if (e.Element is IView { Handler: null } view)
                view.ToHandler(context);
        };
        var applicationHandler = (ApplicationStandIn)application.ToHandler(context);
        var mainWindow = applicationHandler.OpenWindow(null);
        return new Host(dispatcher, mauiApp.Services, application, mainWindow);
    }

    public bool RunUntil(Func<bool> done, TimeSpan timeout) => Dispatcher.RunUntil(done, timeout);

    /// <summary>Runs the app until its main window is closed.</summary>
    public void Run() => RunUntil(() => !IsMainWindowOpen, Timeout.InfiniteTimeSpan);

    public void CloseMainWindow() => Application.CloseWindow(MainWindow);
}
