/*
 * Draws line, bar and pie charts with System.Drawing, either onto a caller's Graphics or into an
 * off-screen bitmap returned as a base64 PNG data URI that HtmlImgTag can wrap in an img element.
 * Each chart method paints the panel and title first, then either prints "no data" or measures the
 * value range and widens it to round tick values. It then maps data to pixels through MapX/MapY
 * inside a padded plot rectangle and draws grid, axes, marks and legend in that order, so later
 * layers sit on top. The range has to be snapped to the first and last tick before any mapping, so
 * that tick lines land exactly on the plot edges. The Render* wrappers pick a fallback style and
 * hand a drawing lambda to a shared bitmap encoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace RalvoNix.Charts
{
    /// <summary>
    /// Holds no state: every method receives its Graphics, rectangle and style as arguments, and
    /// each pen, brush, font and string format it creates is disposed before the call returns.
    /// </summary>
    internal static class ChartRenderer
    {
        /// <summary>
        /// Padding between the outer panel and the plot area. The left pad holds y tick labels and
        /// the rotated y label drawn 32 px left of the plot. The top pad holds the title drawn 3 px
        /// below the top. The bottom pad holds x tick labels at +4 and the x label at +16 below the
        /// plot.
        /// </summary>
        private const float PadLeft = 44;
        private const float PadRight = 12;
        private const float PadTop = 22;
        private const float PadBottom = 32;

        /// <summary>
        /// Keys give the x position of each value by index; with no keys the index itself is the x
        /// value. A colour override whose alpha is 0 counts as unset and falls back to the style's
        /// series colour. The style must be non-null, since its members are read directly.
        /// </summary>
        public static void DrawLineChart(Graphics g, RectangleF rect, string title, List<string> names, List<List<double>> series, List<double> keys, string xLabel, string yLabel, List<Color> overrideColors, bool valueLabels, bool gridLines, ChartStyle s)
        {
            FillBackground(g, rect, s);
            DrawTitle(g, rect, title, s);

            if (series == null || series.Count == 0)
            {
                DrawNoData(g, rect, s);
                return;
            }

            // Finds the raw data extents first; the tick builders below then decide the final axis
            // bounds.
            ComputeRange(keys, series, out double xMin, out double xMax, out double yMin, out double yMax);
            List<double> xTicks = BuildXTicks(keys, xMin, xMax, 7);
            List<double> yTicks = BuildNiceTicks(yMin, yMax, 6, includeZeroIfInRange: true);
            // With keys, the x ticks are the keys themselves (or angular steps inside their span),
            // so the axis keeps the exact key min and max. Without keys the bounds widen to the
            // nice ticks; for example, 5 points give 0..4 and ticks 0,1,2,3,4.
            if (keys == null || keys.Count == 0)
            {
                if (xTicks.Count >= 2)
                {
                    xMin = xTicks.First();
                    xMax = xTicks.Last();
                }
            }

            // Snapping y to the outer ticks puts the top and bottom grid lines on the plot edges.
            // Values 3..47 give ticks 0,10,...,50, so the axis runs 0..50 rather than 3..47.
            if (yTicks.Count >= 2)
            {
                yMin = yTicks.First();
                yMax = yTicks.Last();
            }

            RectangleF plot = PlotRect(rect);

            if (gridLines)
            {
                DrawGrid(g, plot, xMin, xMax, yMin, yMax, s, true, xTicks, yTicks);
            }

            DrawAxes(g, plot, xMin, xMax, yMin, yMax, xLabel, yLabel, xTicks, yTicks, s);

            for (int si = 0; si < series.Count; si++)
            {
                // The colour is chosen by series position before the empty check below, so a
                // skipped series still uses up its colour index and the legend entries stay
                // aligned.
                Color line = overrideColors != null && si < overrideColors.Count && overrideColors[si].A != 0
                    ? overrideColors[si]
                    : s.SeriesColor(si);

                List<double> values = series[si];
                if (values == null || values.Count == 0) continue;

                using (var pen = new Pen(line, 1.6f))
                using (var dot = new SolidBrush(line))
                {
                    // Holds the previous point so each segment joins consecutive values; the first
                    // point gets only its dot.
                    PointF? prev = null;
                    for (int i = 0; i < values.Count; i++)
                    {
                        // When keys run out before the values do, the remaining points use their
                        // index as x.
                        double x = keys != null && i < keys.Count ? keys[i] : i;
                        PointF p = MapPoint(plot, x, values[i], xMin, xMax, yMin, yMax);
                        if (prev.HasValue)
                        {
                            g.DrawLine(pen, prev.Value, p);
                        }

                        // A 4.4 px dot centred on the point marks every value, even a lone point
                        // with no segment.
                        g.FillEllipse(dot, p.X - 2.2f, p.Y - 2.2f, 4.4f, 4.4f);

                        if (valueLabels)
                        {
                            using (var font = new Font(s.FontFamily, s.TickSize))
                            using (var bg = new SolidBrush(s.Foreground))
                            {
                                // The format keeps up to two decimals and drops trailing zeros:
                                // 3.14159 prints as "3.14" and 2.0 prints as "2".
                                string vtxt = values[i].ToString("0.##");
                                g.DrawString(vtxt, font, bg, p.X + 3, p.Y - 12);
                            }
                        }

                        prev = p;
                    }
                }
            }

            // Drawn after all lines so that the legend stays readable on top of them.
            DrawLegend(g, rect, names, series.Count, overrideColors, s);
        }

        /// <summary>
        /// Wraps DrawLineChart in a bitmap render. A null style still reaches the encoder, which
        /// clears the bitmap to black, while the drawing itself falls back to ChartStyle.Dark.
        /// </summary>
        public static string RenderLineChartPngDataUri(int width, int height, string title, List<string> names, List<List<double>> series, List<double> keys, string xLabel, string yLabel, List<Color> overrideColors, bool valueLabels, bool gridLines, ChartStyle s)
        {
            return RenderPngDataUri(width, height, s,
                (g, rect) => DrawLineChart(g, rect, title, names, series, keys, xLabel, yLabel, overrideColors, valueLabels, gridLines, s ?? ChartStyle.Dark));
        }

        /// <summary>
        /// Categories set the number of slots along the category axis, and each series adds one bar
        /// per slot. labelMode is read by BarValueLabel: 0 or less gives no label, 1 the value, 2
        /// the percent, 3 both. The value axis is always anchored at zero, which makes the zero
        /// baseline lie inside the plot.
        /// </summary>
        public static void DrawBarChart(Graphics g, RectangleF rect, string title, List<string> categories, List<string> names, List<List<double>> series, string xLabel, string yLabel, List<Color> overrideColors, int labelMode, bool gridLines, ChartStyle s, bool horizontal = false)
        {
            FillBackground(g, rect, s);
            DrawTitle(g, rect, title, s);

            if (series == null || series.Count == 0)
            {
                DrawNoData(g, rect, s);
                return;
            }

            // A categories list, even an empty one, fixes the slot count; only when it is null
            // does the longest series decide.
            int catCount = categories?.Count ?? series.Max(b => b?.Count ?? 0);
            if (catCount == 0)
            {
                DrawNoData(g, rect, s);
                return;
            }

            // Always anchor the value axis at zero: every
            // bar grows from the zero baseline rather than from its own minimum, and
            // a negative value draws downward / leftward so its length stays honest.
            double valueMin = 0;
            double valueMax = 0;
            // The sum of the positive values across every series is the denominator for percent
            // labels, so a percent is a bar's share of the grand total, not of its own series.
            double total = 0;
            foreach (var values in series)
            {
                if (values == null) continue;
                foreach (double v in values)
                {
                    if (v < valueMin) valueMin = v;
                    if (v > valueMax) valueMax = v;
                    total += Math.Max(0, v);
                }
            }
            // All-zero data would give an empty range, so the axis is widened to 0..1.
            if (Math.Abs(valueMax - valueMin) < 1e-9) valueMax = valueMin + 1;
            List<double> valueTicks = BuildNiceTicks(valueMin, valueMax, 6, includeZeroIfInRange: true);
            // Nice ticks extend outward by floor and ceiling, so the snapped range still contains
            // zero and the bar baseline stays on the plot.
            if (valueTicks.Count >= 2)
            {
                valueMin = valueTicks.First();
                valueMax = valueTicks.Last();
            }

            // Horizontal bars put category names on the left, so the left pad grows to fit the
            // widest name.
            RectangleF plot = horizontal
                ? PlotRectWithLeftPad(g, rect, categories, catCount, s)
                : PlotRect(rect);

            if (horizontal)
            {
                // In horizontal mode the value axis is x. The 0..1 y range is only a placeholder,
                // because horizontal grid lines are switched off.
                if (gridLines) DrawGrid(g, plot, valueMin, valueMax, 0, 1, s, drawVertical: true, xTicks: valueTicks, yTicks: null, drawHorizontal: false);
                DrawAxesShell(g, plot, xLabel, yLabel, s);
                DrawXTicks(g, plot, valueMin, valueMax, valueTicks, s);
                DrawHorizontalBars(g, plot, categories, series, catCount, valueMin, valueMax, overrideColors, labelMode, total, s);
            }
            else
            {
                // In vertical mode the 0..1 x range is a placeholder, because vertical grid lines
                // are off; only value-axis lines are drawn.
                if (gridLines) DrawGrid(g, plot, 0, 1, valueMin, valueMax, s, drawVertical: false, xTicks: null, yTicks: valueTicks);
                DrawAxesShell(g, plot, xLabel, yLabel, s);
                DrawYTicks(g, plot, valueMin, valueMax, valueTicks, s);
                DrawVerticalBars(g, plot, categories, series, catCount, valueMin, valueMax, overrideColors, labelMode, total, s);
            }

            // A single series is coloured per category by ResolveBarColor, so a per-series legend
            // would not match the bars and is left out.
            if (series.Count > 1)
            {
                DrawLegend(g, rect, names, series.Count, overrideColors, s);
            }
        }

        public static string RenderBarChartPngDataUri(int width, int height, string title, List<string> categories, List<string> names, List<List<double>> series, string xLabel, string yLabel, List<Color> overrideColors, int labelMode, bool gridLines, ChartStyle s, bool horizontal = false)
        {
            return RenderPngDataUri(width, height, s,
                (g, rect) => DrawBarChart(g, rect, title, categories, names, series, xLabel, yLabel, overrideColors, labelMode, gridLines, s ?? ChartStyle.Dark, horizontal));
        }

        /// <param name="labelMode">0=percent, 1=value, 2=category, 3 or 4=category:value
        /// (how each slice reads).</param>
        public static void DrawPieChart(Graphics g, RectangleF rect, string title, List<string> labels, List<double> values, List<Color> overrideColors, int labelMode, ChartStyle s)
        {
            // labels are optional; a missing or blank name falls back to "#n". Negative values
            // count as zero.
            FillBackground(g, rect, s);
            DrawTitle(g, rect, title, s);

            if (values == null || values.Count == 0)
            {
                DrawNoData(g, rect, s);
                return;
            }

            // Negative values are clamped to zero both here and per slice, so the sweeps of the
            // drawn slices add up to 360 degrees. If no value is positive there is nothing to
            // divide, and "no data" is shown.
            double total = values.Sum(v => Math.Max(0, v));
            if (total <= 0)
            {
                DrawNoData(g, rect, s);
                return;
            }

            // The legend takes 35% of the width, capped at 140 px, and the pie takes the rest. At
            // a width of 400 the legend is 140 px and the pie area is 400-140-16 = 244 px wide.
            float legendW = Math.Min(rect.Width * 0.35f, 140);
            RectangleF plot = new RectangleF(rect.Left + 8, rect.Top + PadTop + 2, rect.Width - legendW - 16, rect.Height - PadBottom);
            // The diameter leaves 8 px of margin inside the smaller side and never goes below 16
            // px, even on a tiny panel.
            float diameter = Math.Min(plot.Width, plot.Height) - 8;
            if (diameter < 16) diameter = 16;
            var pieRect = new RectangleF(plot.Left + (plot.Width - diameter) / 2, plot.Top + (plot.Height - diameter) / 2, diameter, diameter);

            // GDI+ measures angles clockwise from the positive x axis, so -90 starts the first
            // slice at twelve o'clock and the slices run clockwise.
            float start = -90;
            // Outlining each slice in the background colour draws a thin gap between neighbouring
            // slices.
            using (var sliceOutline = new Pen(s.Background, 1.5f))
            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var fg = new SolidBrush(s.Foreground))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {

                for (int i = 0; i < values.Count; i++)
                {
                    double v = Math.Max(0, values[i]);
                    // Each slice's sweep is its share of 360 degrees: values 1 and 3 (total 4)
                    // give sweeps of 90 and 270.
                    float sweep = (float)(360.0 * v / total);
                    Color color = overrideColors != null && i < overrideColors.Count && overrideColors[i].A != 0
                        ? overrideColors[i]
                        : s.SeriesColor(i);

                    using (var brush = new SolidBrush(color))
                    {
                        g.FillPie(brush, pieRect.X, pieRect.Y, pieRect.Width, pieRect.Height, start, sweep);
                    }
                    g.DrawPie(sliceOutline, pieRect.X, pieRect.Y, pieRect.Width, pieRect.Height, start, sweep);

                    string lbl = PieSliceLabel(labelMode, labels, i, v, total);
                    // Category-style labels are longer, so they need a slice wider than 12
                    // degrees; percent and value labels need more than 6.
                    float minSweepForLabel = labelMode >= 2 ? 12 : 6;
                    if (!string.IsNullOrEmpty(lbl) && sweep > minSweepForLabel)
                    {
                        // The label sits at the slice's middle angle, 62% of the radius out from
                        // the centre. With y growing downward, cos/sin of the clockwise GDI+ angle
                        // lands on the right screen position.
                        double angle = (start + sweep / 2) * Math.PI / 180.0;
                        float r = diameter / 2f * 0.62f;
                        float cx = pieRect.Left + pieRect.Width / 2 + (float)Math.Cos(angle) * r;
                        float cy = pieRect.Top + pieRect.Height / 2 + (float)Math.Sin(angle) * r;

                        SizeF sz = g.MeasureString(lbl, font);
                        RectangleF lr = new RectangleF(cx - sz.Width / 2, cy - sz.Height / 2, sz.Width, sz.Height);
                        g.DrawString(lbl, font, fg, lr, center);
                    }

                    start += sweep;
                }
            }

            // The legend column starts at the right edge reserved above and shares the pie's top
            // and height.
            RectangleF legendRect = new RectangleF(rect.Right - legendW, rect.Top + PadTop + 2, legendW - 4, rect.Height - PadBottom);
            // One entry per value, so values without a matching label still get a "#n" entry.
            DrawLegendList(g, legendRect, labels, values.Count, overrideColors, s);
        }

        public static string RenderPieChartPngDataUri(int width, int height, string title, List<string> labels, List<double> values, List<Color> overrideColors, int labelMode, ChartStyle s)
        {
            return RenderPngDataUri(width, height, s,
                (g, rect) => DrawPieChart(g, rect, title, labels, values, overrideColors, labelMode, s ?? ChartStyle.Dark));
        }

        /// <summary>
        /// The alt text uses the title, or the fallback when the title is blank, and is
        /// attribute-escaped; the data URI is inserted as given. Invariant culture keeps the width
        /// and height as plain digits.
        /// </summary>
        public static string HtmlImgTag(string pngDataUri, int width, int height, string title, string fallbackAlt)
        {
            string alt = string.IsNullOrWhiteSpace(title) ? fallbackAlt : title;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "<img src=\"{0}\" style=\"width: {1}px; height: {2}px;\" alt=\"{3}\" />",
                pngDataUri, width, height, EscapeHtmlAttribute(alt));
        }

        /// <summary>
        /// Builds the text shown inside a pie slice. A missing or blank category becomes "#" plus
        /// the 1-based index. The percent uses one decimal, so value 1 of total 3 reads "33.3%".
        /// Modes 3 and 4 give the same two-line "category, newline, value" text, and any unknown
        /// mode falls back to the percent.
        /// </summary>
        private static string PieSliceLabel(int mode, List<string> labels, int index, double value, double total)
        {
            if (total <= 0) return null;
            string pct = (value / total * 100).ToString("0.#") + "%";
            string num = value.ToString("0.##");
            string cat = labels != null && index < labels.Count ? (labels[index] ?? "").Trim() : "";
            if (string.IsNullOrEmpty(cat)) cat = "#" + (index + 1);
            switch (mode)
            {
                case 0: return pct;
                case 1: return num;
                case 2: return cat;
                case 3:
                case 4: return cat + "\n" + num;
                default: return pct;
            }
        }

        /// <summary>
        /// Shared encoder behind the Render* methods. The bitmap is at least 100x80, whatever size
        /// is asked for, and the draw callback receives the full bitmap rectangle. The PNG bytes
        /// are base64-encoded behind a data-URI prefix.
        /// </summary>
        private static string RenderPngDataUri(int width, int height, ChartStyle s, Action<Graphics, RectangleF> draw)
        {
            int w = Math.Max(100, width);
            int h = Math.Max(80, height);
            using (var bitmap = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bitmap))
            using (var ms = new MemoryStream())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A null style clears to black here; the chart's own background fill then paints
                // over this base.
                g.Clear(s?.Background ?? Color.Black);
                draw(g, new RectangleF(0, 0, w, h));
                bitmap.Save(ms, ImageFormat.Png);
                return "data:image/png;base64," + System.Convert.ToBase64String(ms.ToArray());
            }
        }

        private static string EscapeHtmlAttribute(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // "&" must be replaced first; otherwise the ampersands in the entities produced by the
            // later replacements would be escaped a second time.
            return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Applies the fixed padding, with each side kept at least 10 px so a very small panel
        /// still has a plot area. A 100x80 panel gives a plot 44 wide and 26 high.
        /// </summary>
        private static RectangleF PlotRect(RectangleF outer)
        {
            return new RectangleF(
                outer.Left + PadLeft,
                outer.Top + PadTop,
                Math.Max(10, outer.Width - PadLeft - PadRight),
                Math.Max(10, outer.Height - PadTop - PadBottom));
        }

        /// <summary>
        /// Measures every category label, falling back to the 1-based index just as CategoryName
        /// does, and sets the left pad to the widest label plus 8 px. That pad is kept between
        /// PadLeft and 42% of the width: on a 300 px panel a 150 px label gives min(158, 126) =
        /// 126.
        /// </summary>
        private static RectangleF PlotRectWithLeftPad(Graphics g, RectangleF outer, List<string> categories, int catCount, ChartStyle s)
        {
            float padLeft = PadLeft;
            using (var font = new Font(s.FontFamily, s.TickSize))
            {
                float maxLabel = 0;
                for (int i = 0; i < catCount; i++)
                {
                    string label = categories != null && i < categories.Count && !string.IsNullOrEmpty(categories[i])
                        ? categories[i]
                        : (i + 1).ToString();
                    maxLabel = Math.Max(maxLabel, g.MeasureString(label, font).Width);
                }
                padLeft = Math.Max(PadLeft, Math.Min(maxLabel + 8, outer.Width * 0.42f));
            }
            return new RectangleF(
                outer.Left + padLeft,
                outer.Top + PadTop,
                Math.Max(10, outer.Width - padLeft - PadRight),
                Math.Max(10, outer.Height - PadTop - PadBottom));
        }

        /// <summary>
        /// Empty or missing category names become their 1-based position, "1", "2", and so on.
        /// </summary>
        private static string CategoryName(List<string> categories, int index)
        {
            if (categories != null && index < categories.Count && !string.IsNullOrEmpty(categories[index]))
            {
                return categories[index];
            }
            return (index + 1).ToString();
        }

        /// <summary>
        /// Chooses a bar colour from the override list in priority order. First, a list with at
        /// least one colour per bar is read series-major at si*catCount+c, so with 2 series, 3
        /// categories and 6 colours, series 1 category 2 takes entry 5. Next comes a per-category
        /// colour, unless there are several series and exactly one colour per series. Then a
        /// per-series colour, then per-category again, and finally the style colour. Entries with
        /// alpha 0 are skipped at every step.
        /// </summary>
        private static Color ResolveBarColor(List<Color> colors, ChartStyle s, int seriesIndex, int categoryIndex, int seriesCount, int catCount)
        {
            // Out-of-range indexes and transparent entries both give Color.Empty, whose alpha of 0
            // makes the caller try the next rule.
            Color Pick(int v) => colors != null && v >= 0 && v < colors.Count && colors[v].A != 0 ? colors[v] : Color.Empty;
            int n = colors?.Count ?? 0;
            int flat = seriesIndex * catCount + categoryIndex;
            if (n >= seriesCount * catCount) { Color f = Pick(flat); if (f.A != 0) return f; }
            if (seriesCount <= 1 || n != seriesCount) { Color c = Pick(categoryIndex); if (c.A != 0) return c; }
            Color bySeries = Pick(seriesIndex);
            if (bySeries.A != 0) return bySeries;
            Color byCat = Pick(categoryIndex);
            if (byCat.A != 0) return byCat;
            // With one series the bars get distinct style colours by category; with several
            // series, each series gets a single colour.
            return s.SeriesColor(seriesCount <= 1 ? categoryIndex : seriesIndex);
        }

        /// <summary>
        /// The percent clamps negative values to zero, so a negative bar reads "0%". With value 25
        /// and total 200, mode 1 gives "25", mode 2 "12.5%" and mode 3 both on two lines. When the
        /// total is zero, mode 2 gives no label and mode 3 shows only the value.
        /// </summary>
        private static string BarValueLabel(int mode, double value, double total)
        {
            if (mode <= 0) return null;
            string v = value.ToString("0.##");
            string p = total > 0 ? (Math.Max(0, value) / total * 100).ToString("0.#") + "%" : "";
            switch (mode)
            {
                case 1: return v;
                case 2: return !string.IsNullOrEmpty(p) ? p : null;
                case 3: return !string.IsNullOrEmpty(p) ? v + "\n" + p : v;
                default: return null;
            }
        }

        private static void DrawVerticalBars(Graphics g, RectangleF plot, List<string> categories, List<List<double>> series, int catCount, double vMin, double vMax, List<Color> overrideColors, int labelMode, double total, ChartStyle s)
        {
            // Each category gets an equal slot. Its bars share 78% of the slot, and each bar is
            // drawn 92% as wide as its share. For example, 300 px, 3 categories and 2 series give
            // 100 px slots, 39 px shares and 35.88 px bars.
            float slotW = plot.Width / catCount;
            float barW = slotW * 0.78f / Math.Max(1, series.Count);

            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var fg = new SolidBrush(s.Foreground))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
            using (var sfAbove = new StringFormat { Alignment = StringAlignment.Center })
            {
                for (int c = 0; c < catCount; c++)
                {
                    float catCenter = plot.Left + c * slotW + slotW * 0.5f;
                    for (int si = 0; si < series.Count; si++)
                    {
                        List<double> values = series[si];
                        if (values == null || c >= values.Count) continue;
                        double raw = values[c];
                        Color barColor = ResolveBarColor(overrideColors, s, si, c, series.Count, catCount);

                        // The baseline is the zero line, which lies inside the plot because the
                        // value range always includes zero.
                        float baseY = MapY(plot, 0, vMin, vMax);
                        float topY = MapY(plot, raw, vMin, vMax);
                        // Offsets the bar group so that it is centred on the slot, with series
                        // placed left to right.
                        float barX = catCenter - series.Count * barW / 2 + si * barW;
                        // A negative value maps below the baseline, so taking the smaller y and
                        // the absolute height makes the bar grow downward from zero.
                        float barTop = Math.Min(topY, baseY);
                        float barH = Math.Abs(topY - baseY);

                        using (var brush = new SolidBrush(barColor))
                        {
                            // Heights are kept at least 1 px, so a zero value still shows as a
                            // hairline.
                            g.FillRectangle(brush, barX, barTop, barW * 0.92f, Math.Max(1, barH));
                        }

                        string vlab = BarValueLabel(labelMode, raw, total);
                        if (!string.IsNullOrEmpty(vlab))
                        {
                            SizeF sz = g.MeasureString(vlab, font);
                            // The label is centred on the drawn bar (0.46 is half of the 0.92
                            // width) and ends 1 px above the bar top. For a negative bar the bar
                            // top is the baseline, so the label sits just above zero.
                            RectangleF lr = new RectangleF(barX + barW * 0.46f - sz.Width / 2, barTop - sz.Height - 1, sz.Width, sz.Height);
                            g.DrawString(vlab, font, fg, lr, center);
                        }
                    }

                    // The category name is centred under the slot, just below the plot.
                    g.DrawString(CategoryName(categories, c), font, fg, catCenter, plot.Bottom + 4, sfAbove);
                }
            }
        }

        private static void DrawHorizontalBars(Graphics g, RectangleF plot, List<string> categories, List<List<double>> series, int catCount, double vMin, double vMax, List<Color> overrideColors, int labelMode, double total, ChartStyle s)
        {
            // Mirrors the vertical layout: categories are stacked top to bottom in equal slots,
            // and bars are 78% of the slot height split among the series.
            float slotH = plot.Height / catCount;
            float barH = slotH * 0.78f / Math.Max(1, series.Count);

            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var fg = new SolidBrush(s.Foreground))
            using (var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
            {
                for (int c = 0; c < catCount; c++)
                {
                    float catCenter = plot.Top + c * slotH + slotH * 0.5f;
                    for (int si = 0; si < series.Count; si++)
                    {
                        List<double> values = series[si];
                        if (values == null || c >= values.Count) continue;
                        double raw = values[c];
                        Color barColor = ResolveBarColor(overrideColors, s, si, c, series.Count, catCount);

                        // The baseline is the x position of zero. A negative value maps left of
                        // it, and Min/Abs make the bar grow leftward.
                        float baseX = MapX(plot, 0, vMin, vMax);
                        float topX = MapX(plot, raw, vMin, vMax);
                        float barX = Math.Min(topX, baseX);
                        float barW = Math.Abs(topX - baseX);
                        float barY = catCenter - series.Count * barH / 2 + si * barH;

                        using (var brush = new SolidBrush(barColor))
                        {
                            g.FillRectangle(brush, barX, barY, Math.Max(1, barW), barH * 0.92f);
                        }

                        string vlab = BarValueLabel(labelMode, raw, total);
                        if (!string.IsNullOrEmpty(vlab))
                        {
                            SizeF sz = g.MeasureString(vlab, font);
                            // The label starts 3 px past the bar's right edge; for a negative bar
                            // that right edge is the zero baseline.
                            RectangleF lr = new RectangleF(barX + Math.Max(1, barW) + 3, barY + barH * 0.46f - sz.Height / 2, sz.Width, sz.Height);
                            g.DrawString(vlab, font, fg, lr, left);
                        }
                    }

                    // Right-aligned against a point 4 px left of the plot, inside the pad sized by
                    // PlotRectWithLeftPad.
                    g.DrawString(CategoryName(categories, c), font, fg, plot.Left - 4, catCenter, right);
                }
            }
        }

        private static void FillBackground(Graphics g, RectangleF rect, ChartStyle s)
        {
            // The border is drawn one pixel inside the right and bottom edges, so all four sides
            // fall within the rectangle.
            using (var brush = new SolidBrush(s.PanelFill))
                g.FillRectangle(brush, rect);
            using (var pen = new Pen(s.PanelBorder))
                g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        }

        private static void DrawTitle(Graphics g, RectangleF rect, string title, ChartStyle s)
        {
            // Without a title nothing is drawn, but the top padding is still kept.
            if (string.IsNullOrEmpty(title)) return;
            using (var font = new Font(s.FontFamily, s.TitleSize, FontStyle.Bold))
            using (var brush = new SolidBrush(s.Accent))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.DrawString(title, font, brush, rect.Left + rect.Width / 2, rect.Top + 3, sf);
            }
        }

        private static void DrawNoData(Graphics g, RectangleF rect, ChartStyle s)
        {
            using (var font = new Font(s.FontFamily, s.LabelSize, FontStyle.Italic))
            using (var brush = new SolidBrush(s.SubtleText))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("no data", font, brush, rect.Left + rect.Width / 2, rect.Top + rect.Height / 2, center);
            }
        }

        /// <summary>
        /// The starting infinities let any real value replace them. If every series is null or
        /// empty, they survive and y falls back to 0..1. Any zero-width range is widened by 1, so
        /// the mapping never divides by zero. Without keys x spans 0..n-1, and n of 1 still gives
        /// 0..1.
        /// </summary>
        private static void ComputeRange(List<double> keys, List<List<double>> series,
            out double xMin, out double xMax, out double yMin, out double yMax)
        {
            yMin = double.PositiveInfinity;
            yMax = double.NegativeInfinity;

            foreach (var values in series)
            {
                if (values == null) continue;
                foreach (double v in values)
                {
                    if (v < yMin) yMin = v;
                    if (v > yMax) yMax = v;
                }
            }

            if (double.IsInfinity(yMin) || double.IsInfinity(yMax))
            {
                yMin = 0;
                yMax = 1;
            }

            if (Math.Abs(yMax - yMin) < 1e-9) yMax = yMin + 1;

            if (keys != null && keys.Count > 0)
            {
                xMin = keys.Min();
                xMax = keys.Max();
            }
            else
            {
                // Safe to call Max here because the caller has already rejected an empty series
                // list.
                int n = series.Max(b => b?.Count ?? 0);
                xMin = 0;
                xMax = Math.Max(1, n - 1);
            }

            if (Math.Abs(xMax - xMin) < 1e-9) xMax = xMin + 1;
        }

        private static PointF MapPoint(RectangleF plot, double x, double y, double xMin, double xMax, double yMin, double yMax)
        {
            float px = MapX(plot, x, xMin, xMax);
            float py = MapY(plot, y, yMin, yMax);
            return new PointF(px, py);
        }

        private static float MapX(RectangleF plot, double x, double xMin, double xMax)
        {
            // Linear interpolation across the plot: x = 2 in 0..4 on a plot with left edge 44 and
            // width 344 maps to 44 + 0.5*344 = 216.
            return plot.Left + (float)((x - xMin) / (xMax - xMin)) * plot.Width;
        }

        private static float MapY(RectangleF plot, double y, double yMin, double yMax)
        {
            // Inverted because GDI+ y grows downward, so larger values sit higher in the plot.
            return plot.Bottom - (float)((y - yMin) / (yMax - yMin)) * plot.Height;
        }

        private static void DrawGrid(Graphics g, RectangleF plot, double xMin, double xMax, double yMin, double yMax, ChartStyle s, bool drawVertical, List<double> xTicks, List<double> yTicks, bool drawHorizontal = true)
        {
            // Uses the caller's ticks when there are any, otherwise computes nice ticks. That
            // gives 6 ticks with zero included for y and 7 for x.
            using (var gridPen = new Pen(s.Grid) { DashStyle = DashStyle.Dot })
            {
                if (drawHorizontal)
                {
                    foreach (double tickY in yTicks != null && yTicks.Count > 0 ? yTicks : BuildNiceTicks(yMin, yMax, 6, includeZeroIfInRange: true))
                    {
                        float py = MapY(plot, tickY, yMin, yMax);
                        g.DrawLine(gridPen, plot.Left, py, plot.Right, py);
                    }
                }

                if (drawVertical)
                {
                    foreach (double tickX in xTicks != null && xTicks.Count > 0 ? xTicks : BuildNiceTicks(xMin, xMax, 7, includeZeroIfInRange: false))
                    {
                        float px = MapX(plot, tickX, xMin, xMax);
                        g.DrawLine(gridPen, px, plot.Top, px, plot.Bottom);
                    }
                }
            }
        }

        private static void DrawAxes(Graphics g, RectangleF plot, double xMin, double xMax, double yMin, double yMax, string xLabel, string yLabel, List<double> xTicks, List<double> yTicks, ChartStyle s)
        {
            // The shell and y ticks are shared with the bar chart; only the x tick labels are
            // specific to line charts.
            DrawAxesShell(g, plot, xLabel, yLabel, s);
            DrawYTicks(g, plot, yMin, yMax, yTicks, s);

            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var tickBrush = new SolidBrush(s.Foreground))
            using (var sfCenter = new StringFormat { Alignment = StringAlignment.Center })
            {
                foreach (double tickX in xTicks != null && xTicks.Count > 0 ? xTicks : BuildNiceTicks(xMin, xMax, 7, includeZeroIfInRange: false))
                {
                    float px = MapX(plot, tickX, xMin, xMax);
                    // Each x tick label is centred under its tick, 4 px below the plot.
                    g.DrawString(FormatTick(tickX), font, tickBrush, px, plot.Bottom + 4, sfCenter);
                }
            }
        }

        private static void DrawAxesShell(Graphics g, RectangleF plot, string xLabel, string yLabel, ChartStyle s)
        {
            using (var axisPen = new Pen(s.AxisLine))
            {
                // Only the left and bottom axis lines are drawn; the plot has no top or right
                // frame.
                g.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axisPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            }

            using (var font = new Font(s.FontFamily, s.LabelSize))
            using (var labelBrush = new SolidBrush(s.SubtleText))
            using (var sfCenter = new StringFormat { Alignment = StringAlignment.Center })
            {
                if (!string.IsNullOrEmpty(xLabel))
                {
                    g.DrawString(xLabel, font, labelBrush, plot.Left + plot.Width / 2, plot.Bottom + 16, sfCenter);
                }
                if (!string.IsNullOrEmpty(yLabel))
                {
                    // Saving and restoring the graphics state keeps the rotation from leaking into
                    // everything drawn after the y label. The origin moves 32 px left of the plot
                    // at mid-height, and the -90 degree rotation makes the text read bottom to
                    // top.
                    GraphicsState state = g.Save();
                    g.TranslateTransform(plot.Left - 32, plot.Top + plot.Height / 2);
                    g.RotateTransform(-90);
                    g.DrawString(yLabel, font, labelBrush, 0, 0, sfCenter);
                    g.Restore(state);
                }
            }
        }

        private static void DrawYTicks(Graphics g, RectangleF plot, double yMin, double yMax, List<double> yTicks, ChartStyle s)
        {
            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var tickBrush = new SolidBrush(s.Foreground))
            using (var sfRight = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                foreach (double tickY in yTicks != null && yTicks.Count > 0 ? yTicks : BuildNiceTicks(yMin, yMax, 6, includeZeroIfInRange: true))
                {
                    float py = MapY(plot, tickY, yMin, yMax);
                    // Each y label is right-aligned 3 px left of the axis and centred vertically
                    // on its tick.
                    g.DrawString(FormatTick(tickY), font, tickBrush, plot.Left - 3, py, sfRight);
                }
            }
        }

        private static void DrawXTicks(Graphics g, RectangleF plot, double xMin, double xMax, List<double> xTicks, ChartStyle s)
        {
            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var tickBrush = new SolidBrush(s.Foreground))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                // Used for the horizontal bar chart's value axis; its fallback ticks include zero,
                // like those of the y axis.
                foreach (double tickX in xTicks != null && xTicks.Count > 0 ? xTicks : BuildNiceTicks(xMin, xMax, 6, includeZeroIfInRange: true))
                {
                    float px = MapX(plot, tickX, xMin, xMax);
                    g.DrawString(FormatTick(tickX), font, tickBrush, px, plot.Bottom + 4, sf);
                }
            }
        }

        /// <summary>
        /// Keys are de-duplicated and sorted. Angle-like keys get regular degree steps, and up to
        /// 16 keys each become a tick. Longer lists are thinned: 40 keys give a step of ceil(39/15)
        /// = 3 and ticks at indexes 0, 3, ..., 39. 50 keys give a step of 4, stop at index 48 and
        /// then append 49.
        /// </summary>
        private static List<double> BuildXTicks(List<double> keys, double xMin, double xMax, int targetTickCount)
        {
            if (keys != null && keys.Count > 0)
            {
                List<double> values = keys.Distinct().OrderBy(v => v).ToList();
                if (LooksLikeAngularDegrees(values))
                {
                    return BuildAngularTicks(values.First(), values.Last());
                }
                if (values.Count <= 16)
                {
                    return values;
                }

                int step = Math.Max(1, (int)Math.Ceiling((values.Count - 1) / 15.0));
                List<double> sparse = new List<double>();
                for (int i = 0; i < values.Count; i += step)
                {
                    sparse.Add(values[i]);
                }
                // Makes sure the last key is labelled, so the axis end always has a tick.
                if (sparse[sparse.Count - 1] != values[values.Count - 1])
                {
                    sparse.Add(values[values.Count - 1]);
                }
                return sparse;
            }

            return BuildNiceTicks(xMin, xMax, targetTickCount, includeZeroIfInRange: false);
        }

        /// <summary>
        /// Looks at sorted values, so first and last are the extremes. The values count as degrees
        /// when there are at least two, they stay within 0..360 (with a small tolerance), and at
        /// least 80% of them (never fewer than 2) are whole numbers. Ten keys need 8 whole values.
        /// </summary>
        private static bool LooksLikeAngularDegrees(List<double> values)
        {
            if (values == null || values.Count < 2) return false;
            double min = values.First();
            double max = values.Last();
            if (min < -1e-6 || max > 360.000001) return false;
            int wholeCount = values.Count(v => Math.Abs(v - Math.Round(v)) < 1e-6);
            return wholeCount >= Math.Max(2, (int)Math.Floor(values.Count * 0.8));
        }

        /// <summary>
        /// Tries each candidate step and keeps the one whose tick count is nearest 10; on a tie,
        /// the smaller, earlier step stays. For 0..360 the counts are 73, 37, 25, 19, 13, 9 and 7,
        /// so 45 wins with a difference of 1. For 0..90, a step of 10 gives exactly 10 ticks.
        /// </summary>
        private static List<double> BuildAngularTicks(double min, double max)
        {
            if (Math.Abs(max - min) < 1e-9) max = min + 1;
            int target = 10;
            double[] candidates = { 5, 10, 15, 20, 30, 45, 60 };
            double chosen = 10;
            double bestDiff = double.MaxValue;
            foreach (double candidate in candidates)
            {
                double count = Math.Floor(max / candidate) - Math.Ceiling(min / candidate) + 1;
                if (count < 2) continue;
                double diff = Math.Abs(count - target);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    chosen = candidate;
                }
            }
            double first = Math.Ceiling(min / chosen) * chosen;
            double last = Math.Floor(max / chosen) * chosen;
            List<double> ticks = new List<double>();
            // The quarter-step slack includes the last tick despite floating-point drift, and
            // rounding keeps each tick a whole degree.
            for (double tick = first; tick <= last + chosen * 0.25; tick += chosen)
            {
                ticks.Add(Math.Round(tick));
            }
            // A narrow span such as 0..3 fits fewer than two multiples of any step, leaving a
            // single tick, so plain nice ticks are used instead.
            if (ticks.Count < 2)
            {
                return BuildNiceTicks(min, max, 7, includeZeroIfInRange: false);
            }
            return ticks;
        }

        /// <summary>
        /// Rounds the range up to 1, 2 or 5 times a power of ten, derives a round step from the
        /// target count, and floors and ceils the ends to multiples of that step. For -3..47 with 6
        /// ticks, the range is 50 and the step 10, giving -10, 0, 10, ..., 50. includeZeroIfInRange
        /// adds zero only when the range crosses it.
        /// </summary>
        private static List<double> BuildNiceTicks(double min, double max, int targetTickCount, bool includeZeroIfInRange)
        {
            if (targetTickCount < 2) targetTickCount = 2;
            if (Math.Abs(max - min) < 1e-9) max = min + 1;

            double range = NiceNumber(max - min, false);
            double step = NiceNumber(range / (targetTickCount - 1), true);
            if (step <= 0) step = 1;

            double first = Math.Floor(min / step) * step;
            double last = Math.Ceiling(max / step) * step;
            if (includeZeroIfInRange && min < 0 && max > 0)
            {
                first = Math.Min(first, 0);
                last = Math.Max(last, 0);
            }

            List<double> ticks = new List<double>();
            // Half a step of slack admits the last tick. Re-rounding to a multiple of the step
            // cancels the drift that builds up from repeated addition, near-zero values become
            // exactly 0, and any repeat of the previous tick is dropped.
            for (double tick = first; tick <= last + step * 0.5; tick += step)
            {
                double rounded = Math.Round(tick / step) * step;
                if (Math.Abs(rounded) < 1e-9) rounded = 0;
                if (ticks.Count == 0 || Math.Abs(ticks[ticks.Count - 1] - rounded) > step * 1e-6)
                {
                    ticks.Add(rounded);
                }
            }

            // If rounding collapses the list to fewer than two ticks, the raw bounds are used as
            // the only two ticks.
            if (ticks.Count < 2)
            {
                ticks.Clear();
                ticks.Add(min);
                ticks.Add(max);
            }

            return ticks;
        }

        /// <summary>
        /// Splits the value into a fraction in [1,10) and a power of ten. With round set, the
        /// fraction goes to the nearest of 1, 2, 5 or 10 (split at 1.5, 3 and 7); otherwise it goes
        /// to the smallest of those that is not below it. So 44 becomes 50, and 0.833 rounds to 1.
        /// Zero, negative, NaN or infinite input returns 1.
        /// </summary>
        private static double NiceNumber(double value, bool round)
        {
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return 1;
            double exponent = Math.Floor(Math.Log10(value));
            double fraction = value / Math.Pow(10, exponent);
            double niceFraction;
            if (round)
            {
                if (fraction < 1.5) niceFraction = 1;
                else if (fraction < 3) niceFraction = 2;
                else if (fraction < 7) niceFraction = 5;
                else niceFraction = 10;
            }
            else
            {
                if (fraction <= 1) niceFraction = 1;
                else if (fraction <= 2) niceFraction = 2;
                else if (fraction <= 5) niceFraction = 5;
                else niceFraction = 10;
            }
            return niceFraction * Math.Pow(10, exponent);
        }

        private static string FormatTick(double value)
        {
            // Tiny values are snapped to exactly 0. Whole numbers print with no decimals; others
            // keep up to two, so 2.5 reads "2.5".
            if (Math.Abs(value) < 1e-9) value = 0;
            if (Math.Abs(value - Math.Round(value)) < 1e-9)
            {
                return Math.Round(value).ToString("0");
            }
            return value.ToString("0.##");
        }

        private static void DrawLegend(Graphics g, RectangleF rect, List<string> names, int seriesCount, List<Color> overrideColors, ChartStyle s)
        {
            // The legend is skipped entirely without names. Entries are limited to whichever is
            // smaller, the series count or the names count.
            if (names == null || names.Count == 0) return;

            int n = Math.Min(seriesCount, names.Count);
            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var fg = new SolidBrush(s.Foreground))
            {
                float x = rect.Right - 8;
                float y = rect.Top + 4;

                // Entries are drawn from the last series to the first, right-aligned 8 px from the
                // panel's right edge, so the last series lands at the top. Each swatch sits 14 px
                // left of its text.
                for (int i = n - 1; i >= 0; i--)
                {
                    string text = names[i] ?? "";
                    SizeF size = g.MeasureString(text, font);
                    Color color = overrideColors != null && i < overrideColors.Count && overrideColors[i].A != 0
                        ? overrideColors[i]
                        : s.SeriesColor(i);

                    using (var brush = new SolidBrush(color))
                    {
                        g.FillRectangle(brush, x - size.Width - 14, y + 3, 10, 8);
                    }
                    g.DrawString(text, font, fg, x - size.Width, y);
                    y += size.Height + 1;
                }
            }
        }

        /// <summary>
        /// Lists the swatches and labels top to bottom. A label past the end of the list becomes
        /// "#n". The loop stops once the next row would run past the bottom of the rectangle, so
        /// long lists are cut off rather than overflowing.
        /// </summary>
        private static void DrawLegendList(Graphics g, RectangleF rect, List<string> labels, int count, List<Color> overrideColors, ChartStyle s)
        {
            using (var font = new Font(s.FontFamily, s.TickSize))
            using (var fg = new SolidBrush(s.Foreground))
            {
                float y = rect.Top;
                for (int i = 0; i < count; i++)
                {
                    string text = labels != null && i < labels.Count ? labels[i] : "#" + (i + 1);
                    Color color = overrideColors != null && i < overrideColors.Count && overrideColors[i].A != 0
                        ? overrideColors[i]
                        : s.SeriesColor(i);

                    using (var brush = new SolidBrush(color))
                    {
                        g.FillRectangle(brush, rect.Left, y + 3, 10, 8);
                    }
                    g.DrawString(text, font, fg, rect.Left + 14, y);
                    y += font.Height + 1;
                    if (y > rect.Bottom - font.Height) break;
                }
            }
        }
    }
}
