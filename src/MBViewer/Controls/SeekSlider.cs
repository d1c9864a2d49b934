/*
 * Draws a horizontal seek bar on a GraphicsView and turns WinUI pointer input into changes of a
 * bindable Value. A press jumps Value to the clicked position, captures the pointer and raises
 * DragStarted. Moves of that same pointer keep updating Value. Release, cancel, or a capture loss
 * that cannot be recovered ends the drag and raises DragCompleted. Values and pixels are mapped
 * through a Geometry built from the current size, Minimum, Maximum and thumb width, which both
 * input handling and the nested drawable use. Every bindable property change invalidates the view,
 * so the drawable repaints track, highlight span and thumb from the live property values.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;

namespace MBViewer.Controls;

/// <summary>
/// Seek bar control whose content is a single GraphicsView. Style properties only trigger a
/// repaint, while Minimum, Maximum and Value also keep Value in range and raise ValueChanged.
/// </summary>
public sealed class SeekSlider : ContentView
{
    // ---- Bindable Properties ----
    public static readonly BindableProperty MinimumProperty =
        BindableProperty.Create(nameof(Minimum), typeof(double), typeof(SeekSlider), 0d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).OnAnyValueChanged());

    /// <summary>
    /// The default range is 0 to 1. Minimum and Maximum changes both go through OnAnyValueChanged,
    /// which re-clamps Value before repainting.
    /// </summary>
    public static readonly BindableProperty MaximumProperty =
        BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SeekSlider), 1d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).OnAnyValueChanged());

    /// <summary>
    /// TwoWay by default, so a binding sees the values the user sets by clicking or dragging. Each
    /// change repaints and raises ValueChanged with the old and new value.
    /// </summary>
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(double), typeof(SeekSlider), 0d,
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SeekSlider)b).OnValueChanged((double)o, (double)n));

    /// <summary>
    /// HighlightStart and HighlightEnd are in value units, not pixels, and are ignored while
    /// HighlightToValue is true.
    /// </summary>
    public static readonly BindableProperty HighlightStartProperty =
        BindableProperty.Create(nameof(HighlightStart), typeof(double), typeof(SeekSlider), 0d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty HighlightEndProperty =
        BindableProperty.Create(nameof(HighlightEnd), typeof(double), typeof(SeekSlider), 0d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    /// <summary>
    /// The NaN default means no clamp: GetEffectiveClampRange falls back to Minimum..Maximum unless
    /// both ClampStart and ClampEnd are finite. The clamp limits only values set by pointer input;
    /// Value set in code or by a binding is not held to it.
    /// </summary>
    public static readonly BindableProperty ClampStartProperty =
        BindableProperty.Create(nameof(ClampStart), typeof(double), typeof(SeekSlider), double.NaN,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ClampEndProperty =
        BindableProperty.Create(nameof(ClampEnd), typeof(double), typeof(SeekSlider), double.NaN,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty TrackSizeProperty =
        BindableProperty.Create(nameof(TrackSize), typeof(double), typeof(SeekSlider), 4d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    /// <summary>
    /// ThumbWidth also sets the track inset: half of it is kept free at each end, so a thumb
    /// centered on Minimum or Maximum stays inside the view.
    /// </summary>
    public static readonly BindableProperty ThumbWidthProperty =
        BindableProperty.Create(nameof(ThumbWidth), typeof(double), typeof(SeekSlider), 10d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ThumbHeightProperty =
        BindableProperty.Create(nameof(ThumbHeight), typeof(double), typeof(SeekSlider), 28d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty TrackColorProperty =
        BindableProperty.Create(nameof(TrackColor), typeof(Color), typeof(SeekSlider), Color.FromArgb("#D0D0D0"),
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty TrackHighlightColorProperty =
        BindableProperty.Create(nameof(TrackHighlightColor), typeof(Color), typeof(SeekSlider), Color.FromArgb("#E85D8A"),
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    /// <summary>
    /// When true, the highlight runs from Minimum to Value and follows the thumb, instead of
    /// spanning HighlightStart..HighlightEnd.
    /// </summary>
    public static readonly BindableProperty HighlightToValueProperty =
        BindableProperty.Create(nameof(HighlightToValue), typeof(bool), typeof(SeekSlider), false,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ThumbFillColorProperty =
        BindableProperty.Create(nameof(ThumbFillColor), typeof(Color), typeof(SeekSlider), Colors.White,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ThumbStrokeColorProperty =
        BindableProperty.Create(nameof(ThumbStrokeColor), typeof(Color), typeof(SeekSlider), Color.FromArgb("#606060"),
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ThumbStrokeThicknessProperty =
        BindableProperty.Create(nameof(ThumbStrokeThickness), typeof(double), typeof(SeekSlider), 1d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public static readonly BindableProperty ThumbCornerRadiusProperty =
        BindableProperty.Create(nameof(ThumbCornerRadius), typeof(double), typeof(SeekSlider), 2d,
            propertyChanged: (b, _, _) => ((SeekSlider)b).Invalidate());

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double HighlightStart
    {
        get => (double)GetValue(HighlightStartProperty);
        set => SetValue(HighlightStartProperty, value);
    }

    public double HighlightEnd
    {
        get => (double)GetValue(HighlightEndProperty);
        set => SetValue(HighlightEndProperty, value);
    }

    public double ClampStart
    {
        get => (double)GetValue(ClampStartProperty);
        set => SetValue(ClampStartProperty, value);
    }

    public double ClampEnd
    {
        get => (double)GetValue(ClampEndProperty);
        set => SetValue(ClampEndProperty, value);
    }

    public double TrackSize
    {
        get => (double)GetValue(TrackSizeProperty);
        set => SetValue(TrackSizeProperty, value);
    }

    public double ThumbWidth
    {
        get => (double)GetValue(ThumbWidthProperty);
        set => SetValue(ThumbWidthProperty, value);
    }

    public double ThumbHeight
    {
        get => (double)GetValue(ThumbHeightProperty);
        set => SetValue(ThumbHeightProperty, value);
    }

    public Color TrackColor
    {
        get => (Color)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }

    public Color TrackHighlightColor
    {
        get => (Color)GetValue(TrackHighlightColorProperty);
        set => SetValue(TrackHighlightColorProperty, value);
    }

    public bool HighlightToValue
    {
        get => (bool)GetValue(HighlightToValueProperty);
        set => SetValue(HighlightToValueProperty, value);
    }

    public Color ThumbFillColor
    {
        get => (Color)GetValue(ThumbFillColorProperty);
        set => SetValue(ThumbFillColorProperty, value);
    }

    public Color ThumbStrokeColor
    {
        get => (Color)GetValue(ThumbStrokeColorProperty);
        set => SetValue(ThumbStrokeColorProperty, value);
    }

    public double ThumbStrokeThickness
    {
        get => (double)GetValue(ThumbStrokeThicknessProperty);
        set => SetValue(ThumbStrokeThicknessProperty, value);
    }

    public double ThumbCornerRadius
    {
        get => (double)GetValue(ThumbCornerRadiusProperty);
        set => SetValue(ThumbCornerRadiusProperty, value);
    }

    // ---- Events ----
    public event EventHandler? DragStarted;
    /// <summary>
    /// Raised by EndWinDrag on release, on cancel, or on a capture loss during a drag that could
    /// not be recaptured.
    /// </summary>
    public event EventHandler? DragCompleted;
    /// <summary>
    /// Raised for every change of Value, whether it comes from pointer input, code, a binding, or
    /// the re-clamp after a Minimum or Maximum change.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs>? ValueChanged; // keep same shape as Slider

    // ---- Rendering + geometry ----
    private readonly GraphicsView _graphics;
    private readonly SeekSliderDrawable _drawable;

    public SeekSlider()
    {
        _drawable = new SeekSliderDrawable(this);

        // HeightRequest 36 leaves room for the default thumb height of 28. The drawable reads the
        // actual size on each paint.
        _graphics = new GraphicsView
        {
            Drawable = _drawable,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            HeightRequest = 36
        };
        Content = _graphics;

        // The platform view exists only once a handler is attached and may be replaced, so pointer
        // events are hooked again each time the handler changes.
        _graphics.HandlerChanged += (_, __) => AttachWinPointerEvents();
    }

    // Convert between values <-> pixels inside current track area
    private bool TryGetGeometry(double w, double h, out Geometry geo)
    {
        geo = default;
        // A zero or negative size, as before the first layout, gives no geometry, so drawing and
        // pointer input then do nothing.
        if (w <= 0 || h <= 0) return false;

        var min = Minimum;
        var max = Maximum;
        // A zero-width range would divide by zero in ValueToX, so it is widened to one unit. With
        // Minimum = Maximum = 5, the mapping covers 5..6.
        if (AreClose(max, min)) max = min + 1;

        var radius = Math.Max(1, ThumbWidth) / 2.0;
        double left = radius;
        // Example: width 200 and ThumbWidth 10 give radius 5, so the track spans x = 5..195. For a
        // view narrower than the thumb, Right is kept at least one pixel past Left so XToValue
        // never divides by zero.
        double right = Math.Max(left + 1, w - radius);

        geo = new Geometry(min, max, left, right);
        return true;
    }

    /// <summary>
    /// Immutable snapshot of the range and the track edges. It is built fresh for each paint or
    /// pointer event, so it matches the size and properties of that moment.
    /// </summary>
    private readonly struct Geometry
    {
        public Geometry(double min, double max, double left, double right)
        {
            Min = min; Max = max; Left = left; Right = right;
        }

        public double Min { get; }
        public double Max { get; }
        public double Left { get; }
        public double Right { get; }

        /// <summary>
        /// Linear map from value to pixel, clamped to the range first. With 0..100 over x = 5..195,
        /// value 25 gives t = 0.25 and x = 5 + 0.25 * 190 = 52.5.
        /// </summary>
        public double ValueToX(double v)
        {
            v = Clamp(v, Min, Max);
            var t = (v - Min) / (Max - Min);
            return Left + t * (Right - Left);
        }

        /// <summary>
        /// Inverse of ValueToX: points left of Left or right of Right map to Min or Max. With the
        /// same geometry, x = 100 gives t = 95 / 190 = 0.5 and value 50.
        /// </summary>
        public double XToValue(double x)
        {
            x = Clamp(x, Left, Right);
            var t = (x - Left) / (Right - Left);
            return Min + t * (Max - Min);
        }
    }

    // ---- Interaction ----
    private bool _isDragging;
    /// <summary>
    /// Element the WinUI handlers are attached to. It is kept so AttachWinPointerEvents can detach
    /// them before hooking a new element.
    /// </summary>
    private FrameworkElement? _platformView;
    /// <summary>
    /// Id of the pointer that started the drag; moves from other pointers are ignored. It is reset
    /// to 0 when the drag ends.
    /// </summary>
    private uint _capturedPointerId;

    /// <summary>
    /// Turns a pixel x from pointer input into Value by mapping it through Geometry, then limiting
    /// it to the effective clamp range. Example: with range 0..100, ClampStart 20 and ClampEnd 80,
    /// a click that maps to 95 sets Value to 80.
    /// </summary>
    private void SetValueUser(double x)
    {
        if (!TryGetGeometry(_graphics.Width, _graphics.Height, out var geo)) return;

        var newValue = geo.XToValue(x);
        GetEffectiveClampRange(out var clampMin, out var clampMax);
        newValue = Math.Clamp(newValue, clampMin, clampMax);

        // Skipping near-equal values keeps repeated moves at the same spot from raising
        // ValueChanged.
        if (!AreClose(Value, newValue))
            SetValue(ValueProperty, newValue);
    }

    // ---- Value/visual updates ----
    private void OnAnyValueChanged()
    {
        var min = Minimum;
        var max = Maximum;

        // Keep Value within bounds after Min/Max changes
        if (AreClose(max, min)) max = min + 1;
        // Setting Value here re-enters through OnValueChanged, which repaints and raises
        // ValueChanged. Example: with Value 3, lowering Maximum to 2 sets Value to 2.
        var clamped = Clamp(Value, min, max);
        if (!AreClose(clamped, Value))
            SetValue(ValueProperty, clamped);

        Invalidate();
    }

    private void OnValueChanged(double oldValue, double newValue)
    {
        Invalidate();
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(oldValue, newValue));
    }

    private void Invalidate() => _graphics.Invalidate();

    // ---- Windows Platform Attachment ----
    private void AttachWinPointerEvents()
    {
        // Detaching from the previous platform view first means a replaced handler leaves no
        // handlers on the old element and never hooks the same element twice.
        if (_platformView != null)
        {
            _platformView.PointerPressed -= OnWinPointerPressed;
            _platformView.PointerMoved -= OnWinPointerMoved;
            _platformView.PointerReleased -= OnWinPointerReleased;
            _platformView.PointerCanceled -= OnWinPointerCanceled;
            _platformView.PointerCaptureLost -= OnWinPointerCaptureLost;
        }

        // When a handler is removed, PlatformView is null, and the control has no pointer input
        // until a new handler arrives.
        _platformView = _graphics.Handler?.PlatformView as FrameworkElement;
        if (_platformView == null) return;

        _platformView.PointerPressed += OnWinPointerPressed;
        _platformView.PointerMoved += OnWinPointerMoved;
        _platformView.PointerReleased += OnWinPointerReleased;
        _platformView.PointerCanceled += OnWinPointerCanceled;
        _platformView.PointerCaptureLost += OnWinPointerCaptureLost;
    }

    private void OnWinPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!IsEnabled) return;
        if (_platformView == null) return;

        var point = e.GetCurrentPoint(_platformView);
        // Only the left button starts a drag; other presses fall through unhandled.
        if (!point.Properties.IsLeftButtonPressed) return;

        // Jump to click position
        var x = point.Position.X;
        SetValueUser(x);

        _capturedPointerId = point.PointerId;
        // _isDragging takes the result of CapturePointer, so moves are tracked only while the
        // element holds the pointer.
        _isDragging = ((UIElement)sender).CapturePointer(e.Pointer);

        // Poke WinUI focus in case the grid is being weird
        try { _platformView.Focus(FocusState.Pointer); } catch { }

        DragStarted?.Invoke(this, EventArgs.Empty);
        // Marking the event handled keeps parent elements from reacting to the same press.
        e.Handled = true;
    }

    private void OnWinPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_isDragging) return;
        if (_platformView == null) return;

        var point = e.GetCurrentPoint(_platformView);
        // Moves from any pointer other than the captured one are ignored.
        if (point.PointerId != _capturedPointerId) return;

        SetValueUser(point.Position.X);
        e.Handled = true;
    }

    private void OnWinPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        EndWinDrag(e.Pointer);
        e.Handled = true;
    }

    private void OnWinPointerCanceled(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        EndWinDrag(e.Pointer);
        e.Handled = true;
    }

    private void OnWinPointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Fix WinUI bug: race conditions with capture. If the user is still holding the button,
        // steal it back. If they let go while it was lost, end the drag.
        if (_platformView != null)
        {
            try
            {
                var point = e.GetCurrentPoint(_platformView);
                // Recapture is tried only for a drag still in progress with the left button held.
                // When it succeeds, the same drag goes on and no DragCompleted is raised.
                if (_isDragging && point.Properties.IsLeftButtonPressed)
                {
                    if (((UIElement)sender).CapturePointer(e.Pointer))
                    {
                        _capturedPointerId = point.PointerId;
                        _isDragging = true;
                        e.Handled = true;
                        return;
                    }
                }
            }
            catch { }
        }

        // A drag that a release has already ended, whose capture is lost with it, is not ended twice.
        if (_isDragging) EndWinDrag(e.Pointer);
    }

    /// <summary>
    /// Shared end of a drag for release, cancel and lost capture: it clears the drag state, drops
    /// the element's captures and raises DragCompleted.
    /// </summary>
    private void EndWinDrag(Microsoft.UI.Xaml.Input.Pointer pointer)
    {
        // Cleared before the captures are released, as releasing them raises PointerCaptureLost.
        _isDragging = false;
        if (_platformView != null)
        {
            try
            {
                // Release all captured pointers for this UI element
                // The given pointer is released first, then every remaining capture on the
                // element, so no stale capture survives the end of a drag.
                _platformView.ReleasePointerCapture(pointer);
                _platformView.ReleasePointerCaptures();
            }
            catch { /* ignore */ }
        }

        _capturedPointerId = 0;

        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    // ---- Drawing ----
    private sealed class SeekSliderDrawable : IDrawable
    {
        private readonly SeekSlider _owner;
        public SeekSliderDrawable(SeekSlider owner) => _owner = owner;

        /// <summary>
        /// Paints three layers, back to front: the full track, the highlight span, then the thumb.
        /// Each call reads the owner's properties directly.
        /// </summary>
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var w = dirtyRect.Width;
            var h = dirtyRect.Height;

            if (!_owner.TryGetGeometry(w, h, out var geo))
                return;

            var trackH = (float)Math.Max(1, _owner.TrackSize);
            var thumbW = (float)Math.Max(1, _owner.ThumbWidth);
            var thumbH = (float)Math.Max(1, _owner.ThumbHeight);

            // Track and thumb are both centered vertically on cy, so a thumb taller than the track
            // extends equally above and below it.
            var cy = dirtyRect.Top + h / 2f;
            var trackY = cy - trackH / 2f;

            // Track background
            canvas.FillColor = _owner.TrackColor;
            var trackRect = new RectF((float)geo.Left, trackY, (float)(geo.Right - geo.Left), trackH);
            canvas.FillRoundedRectangle(trackRect, trackH / 2f);

            // Highlight span
            double hs = _owner.HighlightToValue ? _owner.Minimum : _owner.HighlightStart;
            double he = _owner.HighlightToValue ? _owner.Value : _owner.HighlightEnd;
            // A reversed span is swapped, so HighlightStart 70 and HighlightEnd 30 draw the same
            // bar as 30..70.
            if (he < hs) (hs, he) = (he, hs);

            hs = Math.Clamp(hs, _owner.Minimum, _owner.Maximum);
            he = Math.Clamp(he, _owner.Minimum, _owner.Maximum);

            // Nothing is drawn for a span that is empty or near-empty after clamping.
            if (he > hs + 1e-9)
            {
                var x0 = (float)geo.ValueToX(hs);
                var x1 = (float)geo.ValueToX(he);
                var left = Math.Min(x0, x1);
                var width = Math.Abs(x1 - x0);

                canvas.FillColor = _owner.TrackHighlightColor;
                var hiRect = new RectF(left, trackY, width, trackH);
                canvas.FillRoundedRectangle(hiRect, trackH / 2f);
            }

            // Thumb at current value
            var tx = (float)geo.ValueToX(_owner.Value);
            // The thumb is drawn last so it covers the track and the highlight. Its center sits on
            // the value's x, so half of it reaches into the inset left by TryGetGeometry.
            DrawThumb(canvas, tx, cy, thumbW, thumbH);
        }

        private void DrawThumb(ICanvas canvas, float centerX, float centerY, float w, float h)
        {
            var left = centerX - w / 2f;
            var top = centerY - h / 2f;

            var rect = new RectF(left, top, w, h);
            // A negative corner radius and a negative stroke thickness are treated as zero.
            var r = (float)Math.Max(0, _owner.ThumbCornerRadius);

            // Fill
            canvas.FillColor = _owner.ThumbFillColor;
            canvas.FillRoundedRectangle(rect, r);

            // Stroke
            var strokeThickness = (float)Math.Max(0, _owner.ThumbStrokeThickness);
            // A stroke of 0.1 or less is skipped entirely, leaving only the fill.
            if (strokeThickness > 0.1f)
            {
                canvas.StrokeColor = _owner.ThumbStrokeColor;
                canvas.StrokeSize = strokeThickness;
                canvas.DrawRoundedRectangle(rect, r);
            }
        }
    }

    // ---- Helpers ----
    private static double Clamp(double v, double min, double max)
        => v < min ? min : (v > max ? max : v);

    /// <summary>
    /// Finds the range that pointer input may set Value in. It falls back to Minimum..Maximum when
    /// either bound is NaN or infinite, when the two bounds are equal, or when the span is empty
    /// after being clamped into Minimum..Maximum. Example: with range 0..100, ClampStart 120 and
    /// ClampEnd 150 both clamp to 100, so the full range is used.
    /// </summary>
    private void GetEffectiveClampRange(out double min, out double max)
    {
        min = Minimum;
        max = Maximum;

        var clampStart = ClampStart;
        var clampEnd = ClampEnd;

        if (double.IsNaN(clampStart) || double.IsNaN(clampEnd) ||
            double.IsInfinity(clampStart) || double.IsInfinity(clampEnd))
            return;

        if (clampEnd < clampStart)
        {
            var tmp = clampEnd;
            clampEnd = clampStart;
            clampStart = tmp;
        }

        if (clampEnd <= clampStart + 1e-9)
            return;

        clampStart = Math.Clamp(clampStart, Minimum, Maximum);
        clampEnd = Math.Clamp(clampEnd, Minimum, Maximum);

        if (clampEnd > clampStart + 1e-9)
        {
            min = clampStart;
            max = clampEnd;
        }
    }

    /// <summary>
    /// Shared tolerance of 1e-9 for treating values as equal, used for the range checks and for
    /// skipping Value updates that would change nothing.
    /// </summary>
    private static bool AreClose(double a, double b) => Math.Abs(a - b) <= 1e-9;
}
