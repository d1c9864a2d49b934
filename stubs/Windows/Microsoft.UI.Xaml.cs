// Stand-in for the WinUI 3 types (Microsoft.UI.Xaml, Microsoft.UI.Xaml.Input) that MBViewer uses.
// No Windows here: the pointer and the keyboard are devices, so UIElement has PressPointer,
// MovePointer, ReleasePointer and PressKey, which raise what WinUI raises for them.
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using KeyboardAccelerator = Microsoft.UI.Xaml.Input.KeyboardAccelerator;
using Point = Windows.Foundation.Point;
using Windows.System;

namespace Microsoft.UI.Xaml
{
    public enum FocusState { Unfocused, Pointer, Keyboard, Programmatic }

    public class UIElement
    {
        private readonly HashSet<uint> _captures = new();
        private bool _leftButtonPressed;
        private Point _position;

        public event PointerEventHandler? PointerPressed;
        public event PointerEventHandler? PointerMoved;
        public event PointerEventHandler? PointerReleased;
        // Nothing here cancels a pointer, so this one is never raised.
#pragma warning disable CS0067
        public event PointerEventHandler? PointerCanceled;
#pragma warning restore CS0067
        /// <summary>Raised when a capture that this element holds is released, as on Windows.</summary>
        public event PointerEventHandler? PointerCaptureLost;

        public IList<KeyboardAccelerator> KeyboardAccelerators { get; } = new List<KeyboardAccelerator>();

        public bool Focus(FocusState value) => true;

        /// <summary>Only a pointer whose button is down on this element can be captured.</summary>
        public bool CapturePointer(Pointer value)
        {
            if (!_leftButtonPressed)
                return false;
            _captures.Add(value.PointerId);
            return true;
        }

        public void ReleasePointerCapture(Pointer value)
        {
            if (_captures.Remove(value.PointerId))
                PointerCaptureLost?.Invoke(this, new PointerRoutedEventArgs(_position, _leftButtonPressed));
        }

        // The stand-in has one pointer, the mouse.
        public void ReleasePointerCaptures() => ReleasePointerCapture(new Pointer());

        // ---- The devices ----
        public void PressPointer(double x, double y)
        {
            _leftButtonPressed = true;
            _position = new Point(x, y);
            PointerPressed?.Invoke(this, new PointerRoutedEventArgs(_position, true));
        }

        public void MovePointer(double x, double y)
        {
            _position = new Point(x, y);
            PointerMoved?.Invoke(this, new PointerRoutedEventArgs(_position, _leftButtonPressed));
        }

        public void ReleasePointer(double x, double y)
        {
            _leftButtonPressed = false;
            _position = new Point(x, y);
            PointerReleased?.Invoke(this, new PointerRoutedEventArgs(_position, false));
            // Letting go of the button ends a capture that the element still holds.
            ReleasePointerCaptures();
        }

        /// <summary>Invokes the accelerators of this element for the key, until one handles it.</summary>
        public bool PressKey(VirtualKey key)
        {
            foreach (var accelerator in KeyboardAccelerators.Where(a => a.Key == key).ToList())
            {
                if (accelerator.RaiseInvoked())
                    return true;
            }
            return false;
        }
    }

    public class FrameworkElement : UIElement
    {
    }

    public class Window
    {
        public UIElement? Content { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    /// <summary>The stand-in has one pointer, the mouse.</summary>
    public sealed class Pointer
    {
        public uint PointerId => 1;
    }

    public sealed class PointerRoutedEventArgs
    {
        private readonly PointerPoint _point;

        internal PointerRoutedEventArgs(Point position, bool isLeftButtonPressed)
        {
            _point = new PointerPoint(Pointer.PointerId, position, isLeftButtonPressed);
        }

        public Pointer Pointer { get; } = new();
        public bool Handled { get; set; }

        /// <summary>Positions are given relative to the element that the pointer acts on.</summary>
        public PointerPoint GetCurrentPoint(UIElement relativeTo) => _point;
    }

    public sealed class KeyboardAccelerator
    {
        public VirtualKey Key { get; set; }

        public event TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs>? Invoked;

        internal bool RaiseInvoked()
        {
            var args = new KeyboardAcceleratorInvokedEventArgs();
            Invoked?.Invoke(this, args);
            return args.Handled;
        }
    }

    public sealed class KeyboardAcceleratorInvokedEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace Microsoft.UI.Input
{
    public sealed class PointerPoint
    {
        internal PointerPoint(uint pointerId, Point position, bool isLeftButtonPressed)
        {
            PointerId = pointerId;
            Position = position;
            Properties = new PointerPointProperties { IsLeftButtonPressed = isLeftButtonPressed };
        }

        public uint PointerId { get; }
        public Point Position { get; }
        public PointerPointProperties Properties { get; }
    }

    public sealed class PointerPointProperties
    {
        public bool IsLeftButtonPressed { get; internal set; }
    }
}
