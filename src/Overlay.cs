/*
 * Draws the overlay's stack of zone cards, each with a zone label, a countdown and its notes.
 * CardData fixes the values to show, and Cards measures and paints them directly with colors,
 * alpha and glow from OverlayOptions. The height reported to layout is computed with the same
 * per-card formula OnRender uses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ZoneHelper
{
    internal sealed class CardData
    {
        public readonly int Zone; public readonly int Seconds; public readonly string[] Notes;
        public CardData(int zone, double remaining, System.Collections.Generic.IEnumerable<string> notes)
        {
            // Remaining time rounds up, so 2.1 seconds shows as 3; negative values show as 0.
            Zone = zone; Seconds = (int)Math.Ceiling(Math.Max(0, remaining));
            Notes = notes.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        }
        public static CardData Example { get { return new CardData(3, 3, new[] { "CHECK HG", "CHECK LV", "FOCUS ZONE" }); } }
    }
    static class DisplayTime
    {
        /// <summary>
        /// Hours appear only from 3600 seconds on, for example 3725 becomes 01:02:05 and 125
        /// becomes 02:05.
        /// </summary>
        public static string Format(double value) { var seconds = (int)Math.Max(0, Math.Ceiling(value)); return seconds >= 3600 ? string.Format("{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60) : string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60); }
    }
    sealed class Cards : FrameworkElement
    {
        public const double CardWidth = 278;
        readonly OverlayOptions options;
        System.Collections.Generic.IReadOnlyList<CardData> cards;
        public Cards(OverlayOptions options, System.Collections.Generic.IReadOnlyList<CardData> cards)
        { this.options = options; this.cards = cards; IsHitTestVisible = false; }
        /// <summary>
        /// Compares only zone and whole seconds, so redrawing happens only when a card is added,
        /// removed or its shown second changes.
        /// </summary>
        public void Update(System.Collections.Generic.IReadOnlyList<CardData> data)
        {
            var same = cards.Count == data.Count;
            for (var i = 0; same && i < cards.Count; i++) same = cards[i].Zone == data[i].Zone && cards[i].Seconds == data[i].Seconds;
            if (same) return; cards = data; InvalidateVisual();
        }
        public double NaturalHeight
        {
            get
            {
                // Each card is 60 plus the wrapped height of each note plus 4, with 8 between
                // cards. Two cards each with one 20-high note give 84 + 84 + 8 = 176.
                return cards.Sum(c => 60 + c.Notes.Sum(n => Text(n, 15, Brushes.White, 250).Height + 4)) + Math.Max(0, cards.Count - 1) * 8;
            }
        }
        protected override Size MeasureOverride(Size available) { return new Size(CardWidth, NaturalHeight); }
        internal static SolidColorBrush Brush(string hex, int alpha)
        {
            // Alpha is a percentage scaled to a byte, for example 87 becomes 222.
            var color = (Color)ColorConverter.ConvertFromString(hex); color.A = (byte)Math.Round(alpha * 2.55);
            return new SolidColorBrush(color);
        }
        FormattedText Text(string text, double size, Brush color, double maxWidth)
        {
            return new FormattedText(text, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.DemiBold, FontStretches.Normal), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = maxWidth };
        }
        protected override void OnRender(DrawingContext dc)
        {
            var foreground = Brush(options.Foreground, options.ForegroundAlpha);
            var background = Brush(options.Background, options.BackgroundAlpha);
            var border = Brush(options.Foreground, 35);
            var glow = Brush(options.GlowColor, options.GlowPower);
            var y = 0.0;
            foreach (var card in cards)
            {
                var notes = card.Notes.Select(n => Text(n, 15, foreground, 250)).ToArray();
                var height = 60 + notes.Sum(text => text.Height + 4);
                // The half-pixel offset and the 1 unit inset keep the 1-pixel border on whole
                // device pixels inside the card's bounds.
                dc.DrawRoundedRectangle(background, options.Border ? new Pen(border, 1) : null, new Rect(.5, y + .5, CardWidth - 1, height - 1), 8, 8);
                var zone = Text("ZONE " + card.Zone, 17, foreground, 170);
                var time = Text(DisplayTime.Format(card.Seconds), 17, foreground, 90);
                dc.DrawLine(new Pen(border, 1), new Point(14, y + 38), new Point(264, y + 38));
                DrawText(dc, zone, new Point(14, y + 9), glow);
                // The time is right-aligned against x = 264, the same edge as the divider line.
                DrawText(dc, time, new Point(264 - time.Width, y + 9), glow);
                var item = y + 46;
                foreach (var text in notes)
                {
                    DrawText(dc, text, new Point(14, item), glow);
                    item += text.Height + 4;
                }
                y += height + 8;
            }
        }
        /// <summary>
        /// Glow is a stroke around the text outline, width 1 + GlowPower / 35, about 2.57 at the
        /// default 55. It is drawn before the fill so the letters sit on top.
        /// </summary>
        void DrawText(DrawingContext dc, FormattedText text, Point at, Brush glow)
        {
            if (options.Glow && options.GlowPower > 0)
            {
                var geometry = text.BuildGeometry(at);
                dc.DrawGeometry(null, new Pen(glow, 1 + options.GlowPower / 35.0), geometry);
            }
            dc.DrawText(text, at);
        }
    }
}
