/*
 * Draws a lane's step pattern and its sample trim range as WPF elements, and turns mouse input on
 * them into edit callbacks. Paint holds the per-lane colour table and the brush and text helpers
 * that both views share. StepView paints one page of 16 step cells and reports (step, velocity)
 * pairs through Edited. WaveView paints cached min/max peaks of the lane's clip with IN/OUT
 * markers and reports (start, end) pairs through Changed. Neither view writes to the Lane or calls
 * InvalidateVisual, so an edit shows only once the owner applies it and redraws.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace VeldeRel;

internal static class Paint
{
    /// <summary>
    /// Both views index this table by their lane Index, and it has eight entries, so an Index of 8
    /// or more throws during painting.
    /// </summary>
    public static readonly Color[] ColorsByLane =
    {
        System.Windows.Media.Color.FromRgb(255, 126, 102),
        System.Windows.Media.Color.FromRgb(170, 139, 255),
        System.Windows.Media.Color.FromRgb(249, 132, 203),
        System.Windows.Media.Color.FromRgb(94, 231, 216),
        System.Windows.Media.Color.FromRgb(255, 210, 116),
        System.Windows.Media.Color.FromRgb(132, 223, 143),
        System.Windows.Media.Color.FromRgb(115, 178, 255),
        System.Windows.Media.Color.FromRgb(244, 174, 91)
    };

    /// <summary>
    /// Clamps alpha to 0..1, then scales it to a byte by truncation: alpha 0.5 gives 127, and any
    /// value of 1 or more gives 255. Each call builds a new brush.
    /// </summary>
    public static SolidColorBrush Color(Color c, double alpha) =>
        new(System.Windows.Media.Color.FromArgb((byte)(Math.Max(0, Math.Min(1, alpha)) * 255), c.R, c.G, c.B));

    public static void Text(DrawingContext dc, string value, double x, double y, double size, Brush color)
    {
        // Uses the invariant culture and a fixed typeface so labels render the same on every
        // machine. The point (x, y) is the top-left of the text.
        var text = new FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), size, color);
        dc.DrawText(text, new Point(x, y));
    }
}

internal sealed class StepView : FrameworkElement
{
    /// <summary>
    /// When null, StepVelocity is never consulted, so no generated-step dots or muted overlays are
    /// drawn.
    /// </summary>
    public Session? Spec;
    public Lane? Lane;
    /// <summary>
    /// Index picks the lane colour. Page chooses which block of 16 steps is shown and hit-tested.
    /// Pages is passed through only to PatternIndex to place the play marker.
    /// </summary>
    public int Index, Page, Pages = 1;
    public BeatEngine Engine = null!;
    /// <summary>
    /// Receives (step index, velocity); a velocity of 0 clears the step.
    /// </summary>
    public Action<int, int>? Edited;
    /// <summary>
    /// paintValue is fixed at the left press and reused for the whole drag. last is the most
    /// recently painted step and is -1 when no drag is active.
    /// </summary>
    private int paintValue, last = -1;

    protected override void OnRender(DrawingContext dc)
    {
        if (Lane is null) return;
        // The width is always split into 16 cells. Columns at or past Lane.Length are drawn almost
        // invisible and are rejected by Hit.
        double cellWidth = ActualWidth / 16;
        for (int column = 0; column < 16; column++)
        {
            int i = Page * 16 + column;
            bool exists = column < Lane.Length;
            bool on = Lane.Steps[i] > 0;
            bool playing = Engine.Playing && Engine.Tick >= 0 && BeatEngine.PatternIndex(Engine.Tick, Lane.Length, Pages) == i;
            // A step the user left empty but the engine still plays gets a gold dot. A step that
            // is set but gets velocity 0 from the engine is darkened.
            int velocity = exists && Spec is not null ? BeatEngine.StepVelocity(Spec, Index, Page * Lane.Length + column) : 0;
            bool generated = exists && !on && velocity > 0;
            var c = Paint.ColorsByLane[Index];
            var r = new Rect(column * cellWidth + 3, 5, Math.Max(5, cellWidth - 6), ActualHeight - 10);
            // Example fill alpha: a step at velocity 127 gets 0.23 + 0.42 = 0.65, and one at 64
            // gets about 0.44. An empty step gets 0.09 on columns 1, 5, 9 and 13 and 0.035
            // elsewhere. A column past the lane length gets 0.015.
            dc.DrawRoundedRectangle(Paint.Color(c, exists ? (on ? 0.23 + Lane.Steps[i] / 127.0 * 0.42 : column % 4 == 0 ? 0.09 : 0.035) : 0.015), new Pen(Paint.Color(c, exists ? (on ? 0.8 : 0.15) : 0.045), 1), r, 7, 7);
            if (generated) dc.DrawEllipse(Brushes.Goldenrod, null, new Point(r.Right - 7, r.Y + 8), 3, 3);
            if (exists && on && velocity == 0 && Spec is not null)
                dc.DrawRoundedRectangle(Paint.Color(Colors.Black, 0.45), null, r, 7, 7);
            if (playing)
                dc.DrawRoundedRectangle(null, new Pen(Paint.Color(Colors.White, 0.9), 2), new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), 8, 8);
            if (exists)
            {
                Paint.Text(dc, (column + 1).ToString(), r.X + 8, r.Y + 5, 11, Paint.Color(on ? Colors.White : c, on ? 1 : 0.4));
                if (on)
                {
                    // The velocity bar spans the cell minus 7 px on each side, in proportion to
                    // velocity: a 60 px cell at velocity 64 gives 46 × 64 / 127 ≈ 23 px.
                    double width = (r.Width - 14) * Lane.Steps[i] / 127.0;
                    dc.DrawRoundedRectangle(Paint.Color(c, 0.95), null, new Rect(r.X + 7, r.Bottom - 10, width, 3), 1, 1);
                }
            }
        }
    }

    private int Hit(Point p)
    {
        // Returns -1 for a point left of the view or in a column beyond the lane length; otherwise
        // it returns the absolute step index on the current page.
        int column = (int)(p.X / (ActualWidth / 16));
        return column < 0 || column >= Lane!.Length ? -1 : Page * 16 + column;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        int i = Hit(e.GetPosition(this));
        if (i < 0) return;
        // A press on a set step starts an erasing drag (0), and a press on an empty step starts a
        // drag that sets steps at velocity 100.
        paintValue = Lane!.Steps[i] > 0 ? 0 : 100;
        last = i;
        CaptureMouse();
        Edited?.Invoke(i, paintValue);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured) return;
        int i = Hit(e.GetPosition(this));
        // Comparing with last sends each step once per pass, instead of on every mouse move inside
        // the same cell.
        if (i >= 0 && i != last) { last = i; Edited?.Invoke(i, paintValue); }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        last = -1;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        int i = Hit(e.GetPosition(this));
        if (i < 0) return;
        int current = Lane!.Steps[i];
        // Cycles the velocity 0 → 64 → 100 → 127 → 64. Any value from 120 up returns to 64.
        Edited?.Invoke(i, current == 0 ? 64 : current < 90 ? 100 : current < 120 ? 127 : 64);
        e.Handled = true;
    }
}

internal sealed class WaveView : FrameworkElement
{
    public Lane? Lane;
    public int Index;
    public Action<int, int>? Changed;
    /// <summary>
    /// The peak arrays belong to the clip held in cached, and they are rebuilt only when Lane.Clip
    /// becomes a different object.
    /// </summary>
    private Clip? cached;
    private float[]? maximum, minimum;
    private bool draggingStart;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(Paint.Color(System.Windows.Media.Color.FromRgb(8, 14, 26), 1), null, new Rect(0, 0, ActualWidth, ActualHeight), 10, 10);
        if (Lane is null || ActualWidth < 10) return;
        if (!ReferenceEquals(cached, Lane.Clip))
        {
            cached = Lane.Clip;
            maximum = new float[1200];
            minimum = new float[1200];
            for (int i = 0; i < cached.Count; i++)
            {
                // Maps frames evenly onto 1200 buckets; 48,000 frames give 40 frames per bucket.
                // Each bucket starts at 0, so its peak line always reaches the centre line.
                int bucket = (int)((long)i * 1200 / cached.Count);
                maximum[bucket] = Math.Max(maximum[bucket], Math.Max(cached.Left[i], cached.Right[i]));
                minimum[bucket] = Math.Min(minimum[bucket], Math.Min(cached.Left[i], cached.Right[i]));
            }
        }
        // a and b are the pixel positions of Lane.Start and Lane.End. Buckets between them are
        // drawn bright, and those outside are drawn dim.
        double a = (double)Lane.Start / Lane.Clip.Count * ActualWidth;
        double b = (double)Lane.End / Lane.Clip.Count * ActualWidth;
        Color c = Paint.ColorsByLane[Index];
        dc.DrawRectangle(Paint.Color(c, 0.08), null, new Rect(a, 0, Math.Max(1, b - a), ActualHeight));
        dc.DrawLine(new Pen(Paint.Color(c, 0.15), 1), new Point(0, ActualHeight / 2), new Point(ActualWidth, ActualHeight / 2));
        // Full scale (±1) reaches 41% of the height from the centre, which leaves a margin above
        // and below.
        double half = ActualHeight * 0.41;
        for (int bucket = 0; bucket < 1200; bucket++)
        {
            double x = bucket * ActualWidth / 1200;
            dc.DrawLine(new Pen(Paint.Color(c, x >= a && x <= b ? 0.85 : 0.17), Math.Max(1, ActualWidth / 1200)), new Point(x, ActualHeight / 2 - maximum![bucket] * half), new Point(x, ActualHeight / 2 - minimum![bucket] * half));
        }
        foreach (double marker in new[] { a, b })
        {
            // Markers are kept 2 px inside the edges so they stay visible at 0 and at the full
            // length.
            double x = Math.Max(2, Math.Min(ActualWidth - 2, marker));
            dc.DrawLine(new Pen(Paint.Color(c, 1), 2), new Point(x, 5), new Point(x, ActualHeight - 5));
            dc.DrawRoundedRectangle(Paint.Color(c, 1), null, new Rect(x - 4, 7, 8, 20), 3, 3);
        }
        Paint.Text(dc, "IN", Math.Max(8, a + 7), 6, 9, Paint.Color(c, 0.85));
        Paint.Text(dc, "OUT", Math.Max(8, Math.Min(ActualWidth - 35, b - 30)), ActualHeight - 20, 9, Paint.Color(c, 0.85));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Lane is null) return;
        // A double-click resets the range to the whole clip.
        if (e.ClickCount == 2) { Changed?.Invoke(0, Lane.Clip.Count); return; }
        double position = e.GetPosition(this).X / ActualWidth * Lane.Clip.Count;
        // The drag moves whichever marker is nearer to the press; on an exact tie, the end marker
        // moves.
        draggingStart = Math.Abs(position - Lane.Start) < Math.Abs(position - Lane.End);
        CaptureMouse();
        Drag(position);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Drag(e.GetPosition(this).X / ActualWidth * Lane!.Clip.Count);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Drag(double position)
    {
        int value = Math.Max(0, Math.Min(Lane!.Clip.Count, (int)position));
        // Keeps at least 48 frames between the markers, or Count - 1 for shorter clips. For
        // example, with End at 1000, dragging the start to 990 yields a start of 952.
        int min = Math.Min(48, Lane.Clip.Count - 1);
        int start = draggingStart ? Math.Min(Lane.End - min, value) : Lane.Start;
        int end = draggingStart ? Lane.End : Math.Max(Lane.Start + min, value);
        Changed?.Invoke(start, end);
    }
}
