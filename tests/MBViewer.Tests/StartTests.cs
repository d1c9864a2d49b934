/*
 * Starts a host for each test. It checks the startup window and the cancel behaviour of
 * BusyWaitPage when it is pushed over MainPage. It also maps pointer presses and drags on the
 * preview SeekSlider's platform surface to values. Key presses go to the WinUI window's content
 * element, taken from the main window's handler.
 */
using MBViewer.Controls;
using MBViewer.Views;
using Microsoft.UI.Xaml;
using Windows.System;

namespace MBViewer.Tests;

public class StartTests
{
    [Fact]
    public void The_program_starts_with_its_main_window_showing_MainPage()
    {
        var host = Program.Start();

        // Starting the host also makes its application the current one.
        Assert.Same(host.Application, Application.Current);
        Assert.Equal("MBViewer", host.MainWindow.Title);
        Assert.IsType<MainPage>(host.MainWindow.Page);
        Assert.IsType<Microsoft.UI.Xaml.Window>(host.MainWindow.Handler!.PlatformView);
    }

    [Theory]
    [InlineData("button")]
    [InlineData("escape")]
    [InlineData("back")]
    public void A_cancellable_busy_page_cancels_its_token_by_each_input(string input)
    {
        var host = Program.Start();
        using var cts = new CancellationTokenSource();
        // The page is pushed modally on the main page, and the test waits for the push to finish.
        var busy = Push(host, new BusyWaitPage("読み込み中...", cts));
        var windowContent = WindowContent(host);

        // Each input is sent twice, and escape and back must report it handled both times.
        for (var i = 0; i < 2; i++)
        {
            switch (input)
            {
                case "button": busy.FindByName<Button>("CancelButton").SendClicked(); break;
                case "escape": Assert.True(windowContent.PressKey(VirtualKey.Escape)); break;
                case "back": Assert.True(busy.SendBackButtonPressed()); break;
            }
        }
        // The cancel may reach the token later, so the UI thread is pumped until it does.
        host.Until(() => cts.IsCancellationRequested);

        Assert.Equal("キャンセル中...", busy.FindByName<Label>("StatusLabel").Text);
        Assert.False(busy.FindByName<Button>("CancelButton").IsEnabled);
        host.Await(host.MainPage().Navigation.PopModalAsync());
        // Once the page is popped, no keyboard accelerator may be left on the window content.
        Assert.Empty(windowContent.KeyboardAccelerators);
    }

    [Fact]
    public void A_busy_page_that_may_not_be_cancelled_ignores_every_input()
    {
        var host = Program.Start();
        using var cts = new CancellationTokenSource();
        var busy = Push(host, new BusyWaitPage("", cts, allowCancel: false));

        var cancelButton = busy.FindByName<Button>("CancelButton");
        Assert.False(cancelButton.IsVisible);
        // An empty message is shown as the default loading text.
        Assert.Equal("読み込み中...", busy.FindByName<Label>("MessageLabel").Text);
        cancelButton.SendClicked();
        Assert.False(WindowContent(host).PressKey(VirtualKey.Escape));
        // Back is still reported as handled, which keeps the page in place, but it does not
        // cancel.
        Assert.True(busy.SendBackButtonPressed());
        // The UI thread is pumped for a short time so that any late cancel would show up.
        host.Idle();

        Assert.False(cts.IsCancellationRequested);
        Assert.Equal("", busy.FindByName<Label>("StatusLabel").Text);
    }

    [Fact]
    public void The_seek_bar_follows_clicks_and_drags_within_its_clamp()
    {
        var host = Program.Start();
        var seek = host.MainPage().FindByName<SeekSlider>("PreviewSeek");
        var surface = (UIElement)seek.Content.Handler!.PlatformView!;
        var completed = 0;
        seek.DragCompleted += (_, _) => completed++;
        seek.Maximum = 100;
        // The track runs from half the thumb's width to the view's width less that.
        var trackLeft = seek.ThumbWidth / 2;
        var trackRight = seek.Width - seek.ThumbWidth / 2;

        surface.PressPointer(trackLeft + (trackRight - trackLeft) / 4, 10);
        // A press at a quarter of the track gives 25 out of 100.
        Assert.Equal(25, seek.Value, 6);
        // A drag past the right edge stops at Maximum, and the release raises DragCompleted once.
        surface.MovePointer(seek.Width + 50, 10);
        surface.ReleasePointer(seek.Width + 50, 10);
        Assert.Equal(100, seek.Value, 6);
        Assert.Equal(1, completed);

        seek.ClampStart = 40;
        seek.ClampEnd = 60;
        surface.PressPointer(0, 10);
        Assert.Equal(40, seek.Value, 6);
        // The track's right end stands for 100, but the clamp limits the value to 60.
        surface.MovePointer(trackRight, 10);
        surface.ReleasePointer(trackRight, 10);
        Assert.Equal(60, seek.Value, 6);

        seek.Maximum = 50;
        // Lowering Maximum below the value of 60 pulls the value down to 50.
        Assert.Equal(50, seek.Value, 6);
    }

    private static BusyWaitPage Push(WindowsHost.Host host, BusyWaitPage busy)
    {
        host.Await(host.MainPage().Navigation.PushModalAsync(busy));
        return busy;
    }

    private static UIElement WindowContent(WindowsHost.Host host) =>
        ((Microsoft.UI.Xaml.Window)host.MainWindow.Handler!.PlatformView!).Content!;
}
