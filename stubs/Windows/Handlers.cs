// Stand-ins for the platform handlers that the Windows App SDK gives MAUI. MAUI's own handlers throw
// NotImplementedException on plain net10.0; these create the WinUI stand-ins as platform views and
// lay views out through MAUI's cross-platform layout. The GraphicsView's platform view is the
// renderer's stand-in: it draws the view's Drawable onto a PictureCanvas and keeps the picture.
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using MauiWindow = Microsoft.Maui.Controls.Window;
using XamlWindow = Microsoft.UI.Xaml.Window;

namespace WindowsHost;

public sealed class ApplicationStandIn : ElementHandler<IApplication, object>
{
    private static readonly CommandMapper<IApplication, ApplicationStandIn> Commands = new()
    {
        [nameof(IApplication.OpenWindow)] = (handler, _, args) => handler.OpenWindow(((OpenWindowRequest)args!).State),
        [nameof(IApplication.CloseWindow)] = (_, _, args) => CloseWindow((IWindow)args!),
    };

    public ApplicationStandIn() : base(new PropertyMapper<IApplication, ApplicationStandIn>(), Commands) { }

    protected override object CreatePlatformElement() => new();

    /// <summary>Creates the window, gives it its handlers and lays its page out, as Windows opens one.</summary>
    public MauiWindow OpenWindow(IPersistedState? state)
    {
        var window = (MauiWindow)VirtualView.CreateWindow(new ActivationState(MauiContext!, state ?? new PersistedState()));
        window.ToHandler(MauiContext!);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        // Windows gives a new window its default size; here that is 1280 x 800.
        if (window.Page is IView page)
        {
            page.Measure(1280, 800);
            page.Arrange(new Rect(0, 0, 1280, 800));
        }
        return window;
    }

    private static void CloseWindow(IWindow window)
    {
        window.Deactivated();
        window.Destroying();
    }
}

public sealed class WindowStandIn : ElementHandler<IWindow, XamlWindow>
{
    public WindowStandIn() : base(new PropertyMapper<IWindow, WindowStandIn>()) { }

    protected override XamlWindow CreatePlatformElement() => new() { Content = new FrameworkElement() };
}

public class ViewStandIn : ViewHandler<IView, FrameworkElement>
{
    public ViewStandIn() : this(new CommandMapper<IView, ViewStandIn>()) { }

    protected ViewStandIn(CommandMapper commands) : base(new PropertyMapper<IView, ViewStandIn>(), commands) { }

    protected override FrameworkElement CreatePlatformView() => new();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        VirtualView is ICrossPlatformLayout layout
            ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
            : new Size(Explicit(VirtualView.Width), Explicit(VirtualView.Height));

    public override void PlatformArrange(Rect frame)
    {
        if (VirtualView is ICrossPlatformLayout layout)
            layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
    }

    private static double Explicit(double length) => double.IsNaN(length) ? 0 : length;
}

public sealed class GraphicsViewStandIn : ViewStandIn
{
    private static readonly CommandMapper<IView, GraphicsViewStandIn> Commands = new()
    {
        [nameof(IGraphicsView.Invalidate)] = (handler, view, _) => ((DrawnElement)handler.PlatformView).Draw((IGraphicsView)view),
    };

    public GraphicsViewStandIn() : base(Commands) { }

    protected override FrameworkElement CreatePlatformView() => new DrawnElement();
}

/// <summary>The renderer's stand-in: the last picture drawn of a GraphicsView.</summary>
public sealed class DrawnElement : FrameworkElement
{
    public IPicture? Picture { get; private set; }

    internal void Draw(IGraphicsView view)
    {
        var canvas = new PictureCanvas(0, 0, (float)view.Frame.Width, (float)view.Frame.Height);
        view.Drawable.Draw(canvas, new RectF(0, 0, (float)view.Frame.Width, (float)view.Frame.Height));
        Picture = canvas.Picture;
    }
}
