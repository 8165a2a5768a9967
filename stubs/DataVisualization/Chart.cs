// A small replacement of the System.Windows.Forms.DataVisualization.Charting Chart control for running PC_Scope under Mono.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Draws ChartAreas[0] over the whole client area (so a mouse pixel maps linearly onto the
    /// axis range, as the program's cursor code expects), its grid, the enabled series and,
    /// when a Legend was added, a legend box in the top right corner of the plot.
    /// </summary>
    public class Chart : Control
    {
        /// <summary>
        /// A series whose Color is empty takes these colours in turn by its index; the real control
        /// fills such series from its own default palette instead.
        /// </summary>
        static readonly Color[] Palette =
        {
            Color.RoyalBlue, Color.OrangeRed, Color.ForestGreen, Color.DarkOrchid,
            Color.Goldenrod, Color.DeepSkyBlue, Color.Crimson, Color.DimGray,
        };

        bool redrawPending;

        public Chart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            BackColor = Color.White;
            ChartAreas = new ChartAreaCollection(this);
            Series = new SeriesCollection(this);
            Legends = new LegendCollection(this);
        }

        public ChartAreaCollection ChartAreas { get; }
        public SeriesCollection Series { get; }
        public LegendCollection Legends { get; }

        /// <summary>
        /// Asks for one repaint. Adding a thousand points costs a single Invalidate call:
        /// further requests are dropped until the next paint has started.
        /// </summary>
        internal void RequestRedraw()
        {
            if (redrawPending || !IsHandleCreated) return;
            redrawPending = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            redrawPending = false;
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Rectangle plot = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            if (plot.Width > 0 && plot.Height > 0)
            {
                // Only the first chart area is drawn, and every enabled series goes into it
                // whatever its ChartArea name says; the real control can show several areas and
                // places each series by that name.
                if (ChartAreas.Count > 0) DrawArea(g, ChartAreas[0], plot);
                if (Legends.Count > 0) DrawLegend(g, plot);
            }
            base.OnPaint(e);
        }

        void DrawArea(Graphics g, ChartArea area, Rectangle plot)
        {
            if (!area.BackColor.IsEmpty && area.BackColor.A > 0)
                using (var b = new SolidBrush(area.BackColor)) g.FillRectangle(b, plot);

            GetRange(area.AxisX, true, out double x0, out double x1);
            GetRange(area.AxisY, false, out double y0, out double y1);
            double sx = plot.Width / (x1 - x0), sy = plot.Height / (y1 - y0);

            Grid gx = area.AxisX.MajorGrid, gy = area.AxisY.MajorGrid;
            if (gx.Enabled)
                using (var pen = new Pen(gx.LineColor))
                    foreach (double v in GridValues(x0, x1, gx.Interval))
                    {
                        float px = plot.Left + (float)((v - x0) * sx);
                        g.DrawLine(pen, px, plot.Top, px, plot.Bottom);
                    }
            if (gy.Enabled)
                using (var pen = new Pen(gy.LineColor))
                    foreach (double v in GridValues(y0, y1, gy.Interval))
                    {
                        float py = plot.Bottom - (float)((v - y0) * sy);
                        g.DrawLine(pen, plot.Left, py, plot.Right, py);
                    }
            g.DrawRectangle(Pens.Gray, plot);

            var inside = new List<PointF>();
            for (int s = 0; s < Series.Count; s++)
            {
                Series series = Series[s];
                if (!series.Enabled || series.Points.Count == 0) continue;
                Color color = SeriesColor(s);
                bool line = series.ChartType == SeriesChartType.Line || series.ChartType == SeriesChartType.FastLine;
                int size = Math.Max(1, series.MarkerSize);
                var squares = new List<RectangleF>();
                inside.Clear();
                using (var pen = new Pen(color, Math.Max(1, series.BorderWidth)))
                {
                    for (int i = 0; i < series.Points.Count; i++)
                    {
                        DataPoint p = series.Points[i];
                        double x = p.XValue, y = p.YValues.Length > 0 ? p.YValues[0] : double.NaN;
                        // Points outside the axis range are dropped, so a line ends at its last
                        // point inside the range; the real control instead clips segments at the
                        // plot edge.
                        if (x >= x0 && x <= x1 && y >= y0 && y <= y1)
                        {
                            var pt = new PointF(plot.Left + (float)((x - x0) * sx), plot.Bottom - (float)((y - y0) * sy));
                            if (line) inside.Add(pt);
                            else squares.Add(new RectangleF(pt.X - size / 2f, pt.Y - size / 2f, size, size));
                        }
                        else if (line)
                        {
                            // A point outside the axis range breaks the line into separate runs.
                            DrawRun(g, pen, inside);
                        }
                    }
                    if (line) DrawRun(g, pen, inside);
                }
                if (squares.Count > 0)
                    using (var brush = new SolidBrush(color)) g.FillRectangles(brush, squares.ToArray());
            }
        }

        static void DrawRun(Graphics g, Pen pen, List<PointF> run)
        {
            if (run.Count >= 2) g.DrawLines(pen, run.ToArray());
            run.Clear();
        }

        void DrawLegend(Graphics g, Rectangle plot)
        {
            var rows = new List<int>();
            for (int s = 0; s < Series.Count; s++)
                if (Series[s].Enabled && Series[s].IsVisibleInLegend) rows.Add(s);
            if (rows.Count == 0) return;

            const int pad = 4, swatch = 12;
            int rowHeight = Math.Max(swatch, Font.Height) + 2;
            float textWidth = 0;
            foreach (int s in rows) textWidth = Math.Max(textWidth, g.MeasureString(Series[s].Name, Font).Width);
            int width = pad + swatch + pad + (int)Math.Ceiling(textWidth) + pad;
            int height = pad + rows.Count * rowHeight + pad;
            var box = new Rectangle(plot.Right - width - pad, plot.Top + pad, width, height);

            g.FillRectangle(Brushes.White, box);
            g.DrawRectangle(Pens.Gray, box);
            int y = box.Top + pad;
            using (var text = new SolidBrush(ForeColor))
                foreach (int s in rows)
                {
                    using (var b = new SolidBrush(SeriesColor(s)))
                        g.FillRectangle(b, box.Left + pad, y + (rowHeight - swatch) / 2, swatch, swatch);
                    g.DrawString(Series[s].Name, Font, text, box.Left + pad + swatch + pad, y + (rowHeight - Font.Height) / 2f);
                    y += rowHeight;
                }
        }

        Color SeriesColor(int index)
        {
            Color c = Series[index].Color;
            return c.IsEmpty ? Palette[index % Palette.Length] : c;
        }

        /// <summary>Axis range; a NaN Minimum or Maximum is taken from the enabled series' data.</summary>
        void GetRange(Axis axis, bool isX, out double min, out double max)
        {
            min = axis.Minimum;
            max = axis.Maximum;
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                foreach (Series series in Series)
                {
                    if (!series.Enabled) continue;
                    for (int i = 0; i < series.Points.Count; i++)
                    {
                        DataPoint p = series.Points[i];
                        double v = isX ? p.XValue : (p.YValues.Length > 0 ? p.YValues[0] : double.NaN);
                        if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                        lo = Math.Min(lo, v);
                        hi = Math.Max(hi, v);
                    }
                }
                // An automatic range here is the exact data minimum and maximum, or 0 to 1 when
                // there is no finite value; the real control widens it to rounded values.
                if (lo > hi) { lo = 0; hi = 1; }
                if (double.IsNaN(min)) min = lo;
                if (double.IsNaN(max)) max = hi;
            }
            if (!(max > min)) max = min + 1;
        }

        /// <summary>Grid positions from min to max every interval (a tenth of the range when the interval is not set).</summary>
        static IEnumerable<double> GridValues(double min, double max, double interval)
        {
            if (!(interval > 0) || double.IsInfinity(interval)) interval = (max - min) / 10;
            if ((max - min) / interval > 1000) yield break;
            for (int i = 0; ; i++)
            {
                double v = min + i * interval;
                if (v > max + interval * 1e-9) yield break;
                yield return v;
            }
        }
    }

    /// <summary>A list of the chart's parts that redraws the chart when it changes.</summary>
    public class ChartPartCollection<T> : Collection<T>
    {
        readonly Chart chart;
        internal ChartPartCollection(Chart chart) { this.chart = chart; }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); chart.RequestRedraw(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); chart.RequestRedraw(); }
        protected override void ClearItems() { base.ClearItems(); chart.RequestRedraw(); }
    }

    public class ChartAreaCollection : ChartPartCollection<ChartArea>
    {
        internal ChartAreaCollection(Chart chart) : base(chart) { }
    }

    public class LegendCollection : ChartPartCollection<Legend>
    {
        internal LegendCollection(Chart chart) : base(chart) { }
    }

    public class SeriesCollection : Collection<Series>
    {
        readonly Chart chart;
        internal SeriesCollection(Chart chart) { this.chart = chart; }

        protected override void InsertItem(int index, Series item)
        {
            base.InsertItem(index, item);
            item.Owner = chart;
            chart.RequestRedraw();
        }
    }
}
