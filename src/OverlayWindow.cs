/*
 * Shows the zone cards in a borderless, transparent, topmost window that stays out of the taskbar
 * and is not activated when shown, placed on a chosen screen by fractional X/Y inside a margin.
 * Render rebuilds the card tree and window bounds only when a signature of settings, screen
 * geometry and card text changes, and otherwise updates the existing cards in place. Dismiss fades
 * opacity out while a one-shot timer hides the window afterward; a Render during that fade stops
 * the timer and fades back in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZoneHelper {
internal sealed class OverlayWindow : Window {
    readonly DispatcherTimer fade;
    Cards cards;
    OverlayOptions options;
    /// <summary>
    /// Signature of the last built layout; null forces the next Render to rebuild, and both hide
    /// paths reset it, so a hidden window always takes the rebuild branch.
    /// </summary>
    string layout;
    double end;
    public OverlayWindow() {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent; Topmost = true; ShowInTaskbar = false;
        ShowActivated = false; Focusable = false; Left = -16000; Top = -16000;
        Width = 1; Height = 1;
        // Once the handle exists, reads the style value at index -20 and writes it back with extra
        // bits ORed in, so the existing bits are kept.
        SourceInitialized += (s, e) => {
            IntPtr h = new WindowInteropHelper(this).Handle;
            long style = Native.GetWindowLongPtr(h, -20).ToInt64();
            Native.SetWindowLongPtr(h, -20, new IntPtr(style | 0x08000020 | 0x00000080 | 0x08000000));
        };
        fade = new DispatcherTimer();
        fade.Tick += (s, e) => { fade.Stop(); Hide(); layout = null; };
    }
    public double End { get { return end; } }
    public void Render(OverlayOptions settings, System.Collections.Generic.IReadOnlyList<CardData> data, double expires) {
        end = expires;
        System.Windows.Forms.Screen screen = Native.Screen(settings.Screen);
        if (screen == null) return;
        System.Drawing.Rectangle b = screen.Bounds; double scale = Native.MonitorScale(screen);
        // Notes are length-prefixed so different splits of the same text differ: notes "a","bc"
        // give "1:a2:bc" but "ab","c" give "2:ab1:c".
        string signature = Store.Encode(settings) + "|" + b + "|" + scale + "|" + string.Join("|", data.Select(d => d.Zone + ":" + string.Concat(d.Notes.Select(n => n.Length + ":" + n))));
        // A hidden or fading-out window must fade in; stopping the timer keeps a pending Hide from
        // firing after this call.
        bool reveal = !IsVisible || fade.IsEnabled; if (fade.IsEnabled) fade.Stop();
        if (signature != layout) {
            layout = signature; options = settings; cards = new Cards(settings, data);
            // A negative margin means the default of 20; the gap is scaled by the monitor factor
            // and capped at a quarter of the shorter side.
            int gap = (int)Math.Round((settings.Margin < 0 ? 20 : settings.Margin) * scale);
            gap = Math.Min(gap, Math.Min(b.Width, b.Height) / 4);
            double height = cards.NaturalHeight;
            // Uses the requested size unless the card would overflow the gap on either axis, in
            // which case it shrinks to fit.
            double factor = Math.Min(settings.Scale * scale, Math.Min((b.Width - gap * 2) / Cards.CardWidth, (b.Height - gap * 2) / height));
            int w = (int)Math.Ceiling(Cards.CardWidth * factor), h = (int)Math.Ceiling(height * factor);
            Content = new Viewbox { Child = cards, Stretch = System.Windows.Media.Stretch.Uniform };
            if (!IsVisible) { Opacity = 0; Show(); }
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // X and Y spread the card over the space left inside the gap: on a 1920-wide screen
            // with gap 20 and w 400, X 0.5 gives 20 + round(1480 × 0.5) = 760 past b.X.
            Native.SetWindowPos(hwnd, new IntPtr(-1), b.X + gap + (int)Math.Round((b.Width - 2 * gap - w) * settings.X), b.Y + gap + (int)Math.Round((b.Height - 2 * gap - h) * settings.Y), w, h, 0x0010);
        } else cards.Update(data);
        if (reveal) Transition(1, settings.Animate ? settings.AnimationMs : 0);
    }
    public void Dismiss(bool immediate) {
        if (!IsVisible) return;
        int milliseconds = !immediate && options != null && options.Animate ? options.AnimationMs : 0;
        if (milliseconds == 0) { fade.Stop(); Hide(); layout = null; return; }
        // A fade already running is left alone, so repeated calls don't restart its timer.
        if (!fade.IsEnabled) { Transition(0, milliseconds); fade.Interval = TimeSpan.FromMilliseconds(milliseconds); fade.Start(); }
    }
    /// <summary>
    /// Opacity read here is the live animated value, so reversing mid-fade starts where the fade
    /// stopped; clearing the old animation and setting the base value keeps the target even with
    /// zero duration.
    /// </summary>
    void Transition(double target, int milliseconds) {
        double current = Opacity;
        BeginAnimation(OpacityProperty, null);
        Opacity = target;
        if (milliseconds > 0) BeginAnimation(OpacityProperty, new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(milliseconds)));
    }
}
}
