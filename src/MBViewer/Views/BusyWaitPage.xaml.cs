/*
 * Shows a waiting message while work runs, and lets the user cancel that work through the
 * CancellationTokenSource the caller passes in. The Cancel button, the Escape key and the back
 * button all lead to OnCancelClicked, which cancels at most once and then disables the button.
 * Escape is caught by a WinUI KeyboardAccelerator attached to the native window's content when the
 * page appears, and removed when it disappears. When allowCancel is false, the button is hidden
 * and no accelerator is attached.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using System;
using System.Threading;
using Windows.System;
using KeyboardAccelerator = Microsoft.UI.Xaml.Input.KeyboardAccelerator;

namespace MBViewer.Views;

public partial class BusyWaitPage : ContentPage
{
    /// <summary>
    /// Supplied by the caller and not disposed here; cancelling it signals the caller's running
    /// operation.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    private readonly bool _allowCancel;
    /// <summary>
    /// Latches on the first cancel, so repeated clicks, Escape presses or back presses call Cancel
    /// only once.
    /// </summary>
    private bool _cancelRequested;

    // WinUI側でESCを拾うための KeyboardAccelerator
    private FrameworkElement? _kaHost;
    private KeyboardAccelerator? _kaEsc;
    private int _kaRetry;

    public BusyWaitPage(string message, CancellationTokenSource cts, bool allowCancel = true)
    {
        InitializeComponent();

        _cts = cts;
        _allowCancel = allowCancel;

        if (!_allowCancel)
        {
            // ファイルダイアログを出す操作は「裏でこっそりキャンセル」を避けるため隠す
            CancelButton.IsVisible = false;
            CancelButton.IsEnabled = false;
        }

        MessageLabel.Text = string.IsNullOrWhiteSpace(message) ? "読み込み中..." : message;
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        if (!_allowCancel) { return; }
        if (_cancelRequested) { return; }
        _cancelRequested = true;

        // Exceptions are swallowed, for example ObjectDisposedException when the caller has
        // already disposed the source.
        try { _cts.Cancel(); } catch { /* ignore */ }

        // 押下直後の操作は無視（連打防止）
        CancelButton.IsEnabled = false;
        StatusLabel.Text = "キャンセル中...";
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        EnsureEscAcceleratorHooked();
    }

    protected override void OnDisappearing()
    {
        UnhookEscAccelerator();
        base.OnDisappearing();
    }

    private void EnsureEscAcceleratorHooked()
    {
        if (!_allowCancel) { return; }
        // A non-null accelerator means it is already attached, so a repeated OnAppearing does not
        // add a second one.
        if (_kaEsc != null) { return; }

        // PlatformView（= Window.Content）がまだ用意されていない可能性があるため、ポーリングしつつ貼る
        if (TryHookEscAccelerator()) { return; }
        // 40 retries at 50 ms each is about 2 seconds; after that Escape stays unhooked, but the
        // button still works.
        if (_kaRetry >= 40) { return; } // 約2秒で諦め
        _kaRetry++;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), EnsureEscAcceleratorHooked);
    }

    private bool TryHookEscAccelerator()
    {
        if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window w)
        { return false; }
        if (w.Content is not FrameworkElement host)
        { return false; }

        _kaHost = host;
        _kaEsc = new KeyboardAccelerator { Key = VirtualKey.Escape };
        _kaEsc.Invoked += OnEscInvoked;
        host.KeyboardAccelerators.Add(_kaEsc);
        return true;
    }

    private void UnhookEscAccelerator()
    {
        try
        {
            if (_kaHost != null && _kaEsc != null)
            {
                _kaHost.KeyboardAccelerators.Remove(_kaEsc);
            }
        }
        catch { /* ignore */ }
        try
        {
            if (_kaEsc != null)
            {
                _kaEsc.Invoked -= OnEscInvoked;
            }
        }
        catch { /* ignore */ }
        // Clearing both fields lets a later OnAppearing attach a fresh accelerator.
        _kaHost = null;
        _kaEsc = null;
    }

    private void OnEscInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Windowsの「ビープ音」対策
        args.Handled = true;

        // UIスレッドでキャンセル操作
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { OnCancelClicked(this, EventArgs.Empty); } catch { /* ignore */ }
        });
    }

    protected override bool OnBackButtonPressed()
    {
        // ハードウェアの戻るキー等を押したときもキャンセル操作扱い（画面は閉じない）
        if (_allowCancel)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { OnCancelClicked(this, EventArgs.Empty); } catch { /* ignore */ }
            });
        }
        // Back is consumed even when cancelling is not allowed, so the page can't be closed this
        // way.
        return true; // trueで「戻る」を抑止（閉じない）
    }
}
