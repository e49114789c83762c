/*
 * Draws a scaled mock-up of the chosen screen with the overlay's card panel placed by the same
 * margin, scale and X/Y rules the overlay uses, and edits those options directly: dragging the
 * panel moves it, dragging an edge or corner changes Scale, and arrow keys nudge X/Y. OnRender
 * stores the display and panel rectangles that the mouse handlers hit-test against, so input works
 * from the last drawn layout. Every edit writes to the shared options object and then invokes the
 * changed callback.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZoneHelper {
internal sealed class Preview : FrameworkElement {
    readonly OverlayOptions options;
    readonly Action changed;
    Rect display, panel;
    Point origin;
    double scaleAtPress;
    Rect panelAtPress;
    int edgeX, edgeY;
    readonly double naturalHeight;
    public Preview(OverlayOptions options, Action changed) {
        this.options = options; this.changed = changed; MinHeight = 250; Focusable = true; ClipToBounds = true;
        // Natural height of a one-example card, computed once and used for all sizing here.
        naturalHeight = new Cards(options, new[] { CardData.Example }).NaturalHeight;
        KeyDown += (s, e) => {
            int x = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0, y = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
            if (x == 0 && y == 0) return;
            // Each arrow press moves 2% of the free travel, clamped to 0..1; other keys stay
            // unhandled.
            options.X = Clamp(options.X + x * 0.02, 0, 1); options.Y = Clamp(options.Y + y * 0.02, 0, 1); changed(); e.Handled = true;
        };
    }
    protected override void OnRender(DrawingContext dc) {
        System.Windows.Forms.Screen screen = Native.Screen(options.Screen);
        double aspect = screen == null ? 16 / 9.0 : screen.Bounds.Width / (double)screen.Bounds.Height;
        // Letterboxes the screen's aspect into the element: an 800×300 element with a 1920×1080
        // screen gives a 533.3×300 display centred at x 133.3.
        double width = Math.Min(ActualWidth, ActualHeight * aspect), height = width / aspect;
        display = new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        // Preview units per screen pixel times monitor scale, matching the overlay's factor;
        // 533.3/1920 at scale 1 gives 0.278, so a margin of 20 becomes 5.6.
        double monitor = screen == null ? width / 1920 : width / screen.Bounds.Width * Native.MonitorScale(screen);
        double gap = Math.Min(Math.Min(width, height) / 4, monitor * (options.Margin < 0 ? 20 : options.Margin));
        Rect safe = new Rect(display.X + gap, display.Y + gap, Math.Max(0, width - gap * 2), Math.Max(0, height - gap * 2));
        double factor = Math.Min(options.Scale * monitor, Math.Min(safe.Width / Cards.CardWidth, safe.Height / naturalHeight));
        // Same fraction formula as the overlay without rounding: X 0 puts the panel at the safe
        // area's left, X 1 flush with its right.
        panel = new Rect(safe.X + (safe.Width - Cards.CardWidth * factor) * options.X, safe.Y + (safe.Height - naturalHeight * factor) * options.Y, Cards.CardWidth * factor, naturalHeight * factor);
        DrawTerrain(dc, display);
        // The terrain is drawn even when no panel fits, and the stored panel still serves hit
        // tests.
        if (factor <= 0) return;
        // A fresh example card is laid out offscreen at natural size so the brush has content,
        // which Fill then stretches to the panel.
        Cards demo = new Cards(options, new[] { CardData.Example }); demo.Measure(new Size(Cards.CardWidth, naturalHeight)); demo.Arrange(new Rect(0, 0, Cards.CardWidth, naturalHeight)); demo.UpdateLayout();
        VisualBrush brush = new VisualBrush(demo) { Stretch = Stretch.Fill };
        dc.DrawRectangle(brush, new Pen(Cards.Brush("#62E9F6", 100), 1), panel);
        // Eight handles at the corners and edge midpoints; only the centre point is skipped.
        foreach (double x in new[] { panel.Left, panel.Left + panel.Width / 2, panel.Right }) foreach (double y in new[] { panel.Top, panel.Top + panel.Height / 2, panel.Bottom }) if (x != panel.Left + panel.Width / 2 || y != panel.Top + panel.Height / 2) dc.DrawRectangle(Cards.Brush("#62E9F6", 100), null, new Rect(x - 2.5, y - 2.5, 5, 5));
    }
    static void DrawTerrain(DrawingContext dc, Rect area) {
        dc.PushClip(new RectangleGeometry(area, 7, 7));
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(23, 54, 72), Color.FromRgb(9, 23, 35), 65), null, area);
        // A fixed seed gives the same hills on every redraw.
        Random random = new Random(20);
        for (int n = 0; n < 5; n++) {
            StreamGeometry geometry = new StreamGeometry(); using (StreamGeometryContext p = geometry.Open()) {
                // Ridges start at 21%, 34%, 47%, 60% and 73% of the height, jitter by up to 16% of
                // it either way, and close down to the bottom corners so each later one covers the
                // earlier ones.
                double y = area.Top + area.Height * (.21 + n * .13); p.BeginFigure(new Point(area.Left, y), true, true);
                for (int i = 1; i < 13; i++) p.LineTo(new Point(area.Left + area.Width * i / 12, y + area.Height * (random.NextDouble() - .5) * .32), true, false);
                p.LineTo(area.BottomRight, true, false); p.LineTo(area.BottomLeft, true, false);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb((byte)(20 - n * 2), (byte)(56 - n * 4), (byte)(64 - n * 5))), new Pen(Cards.Brush("#68A1AA", 22), 1), geometry);
        }
        Point center = new Point(area.X + area.Width * .40, area.Y + area.Height * .66);
        dc.DrawEllipse(null, new Pen(Cards.Brush("#7CE6EF", 35), 1), center, area.Height * .27, area.Height * .27);
        dc.DrawEllipse(null, new Pen(Cards.Brush("#7CE6EF", 26), 1), center, area.Height * .34, area.Height * .34); dc.Pop();
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        // The hit area is 7 units larger on each side; a press outside it is left unhandled.
        Point p = e.GetPosition(this); Rect hit = panel; hit.Inflate(7, 7); if (!hit.Contains(p)) return;
        Focus(); origin = p; panelAtPress = panel; scaleAtPress = options.Scale;
        // Left and top are tested first, so on a panel under 6 units across the left edge wins.
        edgeX = Math.Abs(p.X - panel.Left) < 6 ? -1 : Math.Abs(p.X - panel.Right) < 6 ? 1 : 0;
        edgeY = Math.Abs(p.Y - panel.Top) < 6 ? -1 : Math.Abs(p.Y - panel.Bottom) < 6 ? 1 : 0;
        CaptureMouse(); e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        Point p = e.GetPosition(this);
        if (!IsMouseCaptured) {
            Rect zone = panel; zone.Inflate(6, 6);
            bool horizontal = Math.Abs(p.X - panel.Left) < 6 || Math.Abs(p.X - panel.Right) < 6, vertical = Math.Abs(p.Y - panel.Top) < 6 || Math.Abs(p.Y - panel.Bottom) < 6;
            // A corner gets NWSE when the point lies in the top-left or bottom-right half on both
            // axes.
            Cursor = !zone.Contains(p) ? Cursors.Arrow : horizontal && vertical ? ((p.X < panel.Left + panel.Width / 2) == (p.Y < panel.Top + panel.Height / 2) ? Cursors.SizeNWSE : Cursors.SizeNESW) : horizontal ? Cursors.SizeWE : vertical ? Cursors.SizeNS : Cursors.SizeAll;
            return;
        }
        Vector delta = p - origin;
        System.Windows.Forms.Screen screen = Native.Screen(options.Screen);
        double monitor = screen == null ? display.Width / 1920 : display.Width / screen.Bounds.Width * Native.MonitorScale(screen);
        double gap = Math.Min(Math.Min(display.Width, display.Height) / 4, (options.Margin < 0 ? 20 : options.Margin) * monitor);
        double left = panelAtPress.Left, top = panelAtPress.Top, width = panelAtPress.Width, height = panelAtPress.Height;
        // Resize takes a ratio from the grabbed edge: the right edge dragged +50 on a 200-wide
        // panel gives 1.25, as does the left edge dragged −50; a corner uses whichever axis moved
        // further from 1. Scale is clamped to 0.25–4, size recomputed with the fit limits, and a
        // left or top grab shifts that edge so the opposite edge stays put.
        if (edgeX == 0 && edgeY == 0) { left += delta.X; top += delta.Y; }
        else { double horizontal = 1 + edgeX * delta.X / Math.Max(1, width), vertical = 1 + edgeY * delta.Y / Math.Max(1, height), ratio = edgeX == 0 ? vertical : edgeY == 0 ? horizontal : Math.Abs(horizontal - 1) > Math.Abs(vertical - 1) ? horizontal : vertical; options.Scale = Clamp(scaleAtPress * ratio, 0.25, 4); double f = Math.Min(options.Scale * monitor, Math.Min((display.Width - gap * 2) / Cards.CardWidth, (display.Height - gap * 2) / naturalHeight)); width = Cards.CardWidth * f; height = naturalHeight * f; if (edgeX < 0) left = panelAtPress.Right - width; if (edgeY < 0) top = panelAtPress.Bottom - height; }
        // Inverts the placement formula back to fractions from the press-time rectangle; Max(1)
        // keeps a panel that fills the safe area from dividing by zero.
        options.X = Clamp((left - display.Left - gap) / Math.Max(1, display.Width - width - gap * 2), 0, 1);
        options.Y = Clamp((top - display.Top - gap) / Math.Max(1, display.Height - height - gap * 2), 0, 1); changed();
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { if (IsMouseCaptured) { ReleaseMouseCapture(); e.Handled = true; } }
    static double Clamp(double value, double minimum, double maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }
}
}
