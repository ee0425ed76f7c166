/*
 * Draws a fitness-percentage curve over elapsed seconds onto a WPF Canvas, rebuilding all of the
 * canvas's children on every call. Render first works out a usable size, then passes the raw
 * samples through NormalizeSamples, which filters, sorts, clamps, merges near-duplicate times,
 * pads long gaps with flat points and thins large lists. It then picks a vertical percent range
 * and maps each sample to pixels through a local function. With those values it draws the grid and
 * axes (DrawAxes), a filled area, the line, dot markers and three time labels (AddTimeLabel with
 * FormatAxisTime). The normalized list is made of copies, so the caller's samples are never
 * modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// Canvas sparkline of fitness % over generation time.
    /// </summary>
    public static class GenerationProgressChart
    {
        /// <summary>Draw a fitness curve within 0–100%. Pass the full sample list.</summary>
        public static void Render(Canvas canvas, IList<GenerationProgressSample> samples)
        {
            if (canvas == null)
                return;

            // Every call starts from an empty canvas, so callers can redraw with the full sample
            // list each time. Clipping stops dots and labels near the edges from painting outside
            // the canvas.
            canvas.Children.Clear();
            canvas.ClipToBounds = true;

            double canvasWidth = canvas.ActualWidth;
            // Before layout has run, ActualWidth can be 0, so the parent's width minus 16 is used
            // instead (a 300 px parent gives 284). If both are too small, the check below returns
            // without drawing.
            if (double.IsNaN(canvasWidth) || canvasWidth < 40)
            {
                FrameworkElement host = canvas.Parent as FrameworkElement;
                if (host != null && host.ActualWidth > 40)
                    canvasWidth = Math.Max(40, host.ActualWidth - 16);
            }

            const double padL = 38, padR = 12, padT = 10, padB = 24;
            double w = canvasWidth;
            double h = canvas.ActualHeight;
            // A NaN Height fails the "> 40" comparison, so an unlaid-out canvas with no explicit
            // Height gets 90 px.
            if (double.IsNaN(h) || h < 40)
                h = canvas.Height > 40 ? canvas.Height : 90;

            if (w < 40 || h < 40)
                return;

            // The left and bottom padding leave room for the percent labels and time labels. Each
            // plot dimension is kept at 10 px or more, so Map never scales by zero or a negative
            // size.
            double plotW = Math.Max(10, w - padL - padR);
            double plotH = Math.Max(10, h - padT - padB);

            SolidColorBrush axis = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            SolidColorBrush grid = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            SolidColorBrush stroke = new SolidColorBrush(Color.FromRgb(5, 150, 105));
            SolidColorBrush areaFill = new SolidColorBrush(Color.FromArgb(55, 5, 150, 105));
            SolidColorBrush dotBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            List<GenerationProgressSample> list = NormalizeSamples(samples);
            // With no usable samples, the axes are drawn on a fixed 0–100 scale and a placeholder
            // message is centred vertically in the plot area.
            if (list.Count == 0)
            {
                DrawAxes(canvas, padL, padR, padT, padB, plotW, plotH, axis, grid, 0, 100);
                TextBlock empty = new TextBlock
                {
                    Text = "لا توجد بيانات بعد",
                    FontSize = 11,
                    Foreground = dotBrush,
                    FlowDirection = FlowDirection.LeftToRight
                };
                Canvas.SetLeft(empty, padL + 8);
                Canvas.SetTop(empty, padT + plotH / 2 - 8);
                canvas.Children.Add(empty);
                return;
            }

            // NormalizeSamples returns the list sorted by time, so the last sample is the latest
            // one. The axis spans at least 5 s, so a single sample at 2.3 s sits at 2.3/5 of the
            // width rather than at the right edge.
            double maxSec = Math.Max(list[list.Count - 1].Seconds, 1);
            if (maxSec < 5)
                maxSec = 5;

            double minPct = list.Min(s => s.Percent);
            double maxPct = list.Max(s => s.Percent);
            // A flat run is widened to a 16-point window around its middle, e.g. 50–53 gives mid
            // 51.5 and a range of 43.5–59.5. Otherwise the range is padded by 2 on each side, e.g.
            // 20–90 becomes 18–92. Both cases are clamped to 0–100.
            if (maxPct - minPct < 8)
            {
                double mid = (minPct + maxPct) / 2;
                minPct = Math.Max(0, mid - 8);
                maxPct = Math.Min(100, mid + 8);
            }
            else
            {
                minPct = Math.Max(0, minPct - 2);
                maxPct = Math.Min(100, maxPct + 2);
            }
            // If clamping leaves no positive range, the chart falls back to the full 0–100 scale.
            if (maxPct <= minPct)
            {
                minPct = 0;
                maxPct = 100;
            }
            // The lower bound on the span keeps the division in Map finite.
            double pctSpan = Math.Max(0.001, maxPct - minPct);

            // x grows linearly with seconds from the left padding. y is inverted because canvas y
            // grows downward: with a range of 18–92 and plotH 56, a sample at 55% maps to padT +
            // 56 × (1 − 37/74) = padT + 28. Values are clamped into the range first.
            Point Map(GenerationProgressSample s)
            {
                double x = padL + plotW * (Math.Max(0, s.Seconds) / maxSec);
                double y = padT + plotH * (1.0 - (Math.Max(minPct, Math.Min(maxPct, s.Percent)) - minPct) / pctSpan);
                return new Point(x, y);
            }

            DrawAxes(canvas, padL, padR, padT, padB, plotW, plotH, axis, grid, minPct, maxPct);

            // The area is a closed, filled figure. It starts on the baseline under the first
            // point, runs through every sample, drops to the baseline under the last point and
            // closes back to the start.
            StreamGeometry area = new StreamGeometry();
            using (StreamGeometryContext ctx = area.Open())
            {
                Point first = Map(list[0]);
                Point last = Map(list[list.Count - 1]);
                ctx.BeginFigure(new Point(first.X, padT + plotH), true, true);
                ctx.LineTo(first, true, false);
                for (int i = 0; i < list.Count; i++)
                    ctx.LineTo(Map(list[i]), true, false);
                ctx.LineTo(new Point(last.X, padT + plotH), true, false);
            }
            // Freezing makes the geometry read-only once it has been built.
            area.Freeze();
            canvas.Children.Add(new Path
            {
                Data = area,
                Fill = areaFill,
                Stroke = null
            });

            // The line is an open, unfilled figure through the same mapped points. It is added
            // after the area so it draws on top of the fill.
            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext ctx = line.Open())
            {
                Point first = Map(list[0]);
                ctx.BeginFigure(first, false, false);
                for (int i = 1; i < list.Count; i++)
                    ctx.LineTo(Map(list[i]), true, true);
            }
            line.Freeze();
            canvas.Children.Add(new Path
            {
                Data = line,
                Stroke = stroke,
                StrokeThickness = 2.6,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = null
            });

            // Markers: first, last, and every improvement.
            double lastMarkerPct = -1;
            // Dots mark the first sample, the last sample and each sample that rises more than
            // 0.05 above its predecessor. lastMarkerPct starts at −1, so the first improvement
            // always qualifies.
            for (int i = 0; i < list.Count; i++)
            {
                bool isFirst = i == 0;
                bool isLast = i == list.Count - 1;
                bool isImprove = i > 0 && list[i].Percent > list[i - 1].Percent + 0.05;
                if (!isFirst && !isLast && !isImprove)
                    continue;
                // An improvement within 0.2 of the previously marked improvement is skipped to
                // avoid clustered dots, unless it is the final sample.
                if (isImprove && list[i].Percent - lastMarkerPct < 0.2 && !isLast)
                    continue;
                if (isImprove)
                    lastMarkerPct = list[i].Percent;

                Point p = Map(list[i]);
                // The last dot is the largest (8 px) and is filled with the line colour.
                // Improvement dots are 6 px and the first dot is 5 px, both hollow white.
                int size = isLast ? 8 : (isImprove ? 6 : 5);
                Ellipse dot = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = isLast ? stroke : Brushes.White,
                    Stroke = stroke,
                    StrokeThickness = 2
                };
                Canvas.SetLeft(dot, p.X - size / 2);
                Canvas.SetTop(dot, p.Y - size / 2);
                canvas.Children.Add(dot);
            }

            // The three time labels sit under the x-axis at 0, at half of maxSec and at maxSec.
            // The middle and right labels are shifted left by their approximate text width so they
            // stay inside the plot.
            AddTimeLabel(canvas, padL, padT + plotH + 5, "0");
            AddTimeLabel(canvas, padL + plotW / 2 - 14, padT + plotH + 5, FormatAxisTime(maxSec / 2));
            AddTimeLabel(canvas, padL + plotW - 30, padT + plotH + 5, FormatAxisTime(maxSec));
        }

        /// <summary>
        /// Returns a new list: samples with a NaN field are removed, the rest are sorted by time
        /// and copied with Seconds floored at 0 and Percent clamped to 0–100. A null or empty input
        /// gives an empty list.
        /// </summary>
        private static List<GenerationProgressSample> NormalizeSamples(IList<GenerationProgressSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return new List<GenerationProgressSample>();

            List<GenerationProgressSample> sorted = samples
                .Where(s => s != null && !double.IsNaN(s.Seconds) && !double.IsNaN(s.Percent))
                .OrderBy(s => s.Seconds)
                .Select(s => new GenerationProgressSample
                {
                    Seconds = Math.Max(0, s.Seconds),
                    Percent = Math.Max(0, Math.Min(100, s.Percent))
                })
                .ToList();

            if (sorted.Count == 0)
                return sorted;

            // Merge duplicate timestamps (same second) — keep best % at that second
            List<GenerationProgressSample> merged = new List<GenerationProgressSample> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                GenerationProgressSample prev = merged[merged.Count - 1];
                // A sample is compared with the last kept sample, not its own predecessor. So
                // 10.00, 10.03 and 10.06 s collapse 10.03 into 10.00, while 10.06 (0.06 away)
                // starts a new point. Mutating prev only touches the copies made above.
                if (Math.Abs(sorted[i].Seconds - prev.Seconds) < 0.05)
                    prev.Percent = Math.Max(prev.Percent, sorted[i].Percent);
                else
                    merged.Add(sorted[i]);
            }

            // Gaps longer than 4 s get evenly spaced filler points that repeat the earlier
            // percent, so the curve stays flat across the gap and then steps at the next real
            // sample.
            List<GenerationProgressSample> expanded = new List<GenerationProgressSample> { merged[0] };
            for (int i = 1; i < merged.Count; i++)
            {
                GenerationProgressSample prev = merged[i - 1];
                GenerationProgressSample next = merged[i];
                double gap = next.Seconds - prev.Seconds;
                if (gap > 4)
                {
                    // One filler is added per 3 s of gap, with at most 12. A gap from 20 s to 30 s
                    // gives 3 fillers at 22.5, 25 and 27.5 s, and a 60 s gap gives 12.
                    int extra = Math.Min(12, (int)(gap / 3));
                    for (int g = 1; g <= extra; g++)
                    {
                        double t = prev.Seconds + gap * g / (extra + 1.0);
                        expanded.Add(new GenerationProgressSample
                        {
                            Seconds = t,
                            Percent = prev.Percent
                        });
                    }
                }
                expanded.Add(next);
            }

            // Cap total points for smooth redraw
            if (expanded.Count > 500)
            {
                // Lists over 500 points are sampled down to about 400 by taking every step-th
                // index. With 1000 points the step is 2.5, giving indices 0, 2, 5, 7, 10 and so
                // on. The final sample is appended if it was not picked, so maxSec still matches
                // the last time.
                double stepY = expanded.Count / 400.0;
                List<GenerationProgressSample> thinned = new List<GenerationProgressSample>();
                for (double i = 0; i < expanded.Count; i += stepY)
                    thinned.Add(expanded[(int)i]);
                GenerationProgressSample last = expanded[expanded.Count - 1];
                if (thinned.Count == 0 || thinned[thinned.Count - 1].Seconds < last.Seconds)
                    thinned.Add(last);
                return thinned;
            }

            return expanded;
        }

        private static void DrawAxes(Canvas canvas, double padL, double padR, double padT, double padB,
            double plotW, double plotH, Brush axis, Brush grid, double minPct, double maxPct)
        {
            // Five grid lines sit at 0, 25, 50, 75 and 100 % of the plot height. Each label value
            // is interpolated between minPct and maxPct and rounded to a whole number with
            // invariant formatting, so a range of 0–100 is labelled 0%, 25%, 50%, 75% and 100%.
            for (int g = 0; g <= 4; g++)
            {
                double y = padT + plotH * (1.0 - g / 4.0);
                canvas.Children.Add(new Line
                {
                    X1 = padL,
                    X2 = padL + plotW,
                    Y1 = y,
                    Y2 = y,
                    Stroke = grid,
                    StrokeThickness = 1
                });
                double pct = minPct + (maxPct - minPct) * (g / 4.0);
                TextBlock lbl = new TextBlock
                {
                    Text = pct.ToString("0", CultureInfo.InvariantCulture) + "%",
                    FontSize = 9,
                    Foreground = axis,
                    FlowDirection = FlowDirection.LeftToRight
                };
                Canvas.SetLeft(lbl, 2);
                Canvas.SetTop(lbl, y - 7);
                canvas.Children.Add(lbl);
            }

            // The two axis lines are added after the grid, so they draw over it.
            canvas.Children.Add(new Line
            {
                X1 = padL,
                Y1 = padT,
                X2 = padL,
                Y2 = padT + plotH,
                Stroke = axis,
                StrokeThickness = 1.2
            });
            canvas.Children.Add(new Line
            {
                X1 = padL,
                Y1 = padT + plotH,
                X2 = padL + plotW,
                Y2 = padT + plotH,
                Stroke = axis,
                StrokeThickness = 1.2
            });
        }

        private static void AddTimeLabel(Canvas canvas, double x, double y, string text)
        {
            TextBlock lbl = new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                FlowDirection = FlowDirection.LeftToRight
            };
            Canvas.SetLeft(lbl, x);
            Canvas.SetTop(lbl, y);
            canvas.Children.Add(lbl);
        }

        private static string FormatAxisTime(double seconds)
        {
            // Negative input is treated as 0. Below one hour the result is minutes:seconds (90 s
            // gives "01:30"). From one hour up it is hours:minutes (3725 s gives "01:02"), so the
            // label does not show which unit pair it uses.
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (ts.TotalHours >= 1)
                return ((int)ts.TotalHours).ToString("00") + ":" + ts.Minutes.ToString("00");
            return ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
        }
    }
}
