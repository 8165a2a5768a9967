// A small replacement of the System.Windows.Forms.DataVisualization.Charting Chart control for running PC_Scope under Mono.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum DateTimeIntervalType { Auto, Number }

    public enum SeriesChartType { Point, FastPoint, Line, FastLine }

    public class Grid
    {
        public double Interval { get; set; }
        /// <summary>
        /// IntervalType is stored but never read by this Chart.
        /// </summary>
        public DateTimeIntervalType IntervalType { get; set; } = DateTimeIntervalType.Auto;
        public Color LineColor { get; set; } = Color.LightGray;
        public bool Enabled { get; set; } = true;
    }

    public class Axis
    {
        /// <summary>double.NaN means: taken from the data.</summary>
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public Grid MajorGrid { get; } = new Grid();
        /// <summary>
        /// The title is stored but never drawn here, unlike the real control, which shows it beside
        /// the axis.
        /// </summary>
        public string Title { get; set; } = "";
    }

    public class ChartArea
    {
        public string Name { get; set; } = "";
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Color BackColor { get; set; } = Color.Empty;
    }

    public class Legend
    {
        public Legend() { }
        public Legend(string name) { Name = name; }

        public string Name { get; set; } = "";
    }

    public class DataPoint
    {
        internal DataPoint(double x, double y)
        {
            XValue = x;
            YValues = new[] { y };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection
    {
        readonly List<DataPoint> points = new List<DataPoint>();
        readonly Series series;

        internal DataPointCollection(Series series) { this.series = series; }

        public int Count => points.Count;

        public DataPoint this[int index] => points[index];

        public void AddXY(double xValue, double yValue)
        {
            points.Add(new DataPoint(xValue, yValue));
            series.Changed();
        }

        public void Clear()
        {
            points.Clear();
            series.Changed();
        }
    }

    public class Series
    {
        string name = "";
        bool enabled = true;

        public Series() { Points = new DataPointCollection(this); }
        public Series(string name) : this() { this.name = name ?? ""; }

        /// <summary>The chart this series belongs to; set by the chart's SeriesCollection.</summary>
        internal Chart Owner { get; set; }

        internal void Changed() => Owner?.RequestRedraw();

        public string Name
        {
            get => name;
            set { name = value ?? ""; Changed(); }
        }

        public bool Enabled
        {
            get => enabled;
            set { if (enabled != value) { enabled = value; Changed(); } }
        }

        public Color Color { get; set; } = Color.Empty;
        /// <summary>
        /// The default here is Point, while the real Series defaults to Column; this enum also has
        /// only four chart types.
        /// </summary>
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Point;
        public int BorderWidth { get; set; } = 1;
        public int MarkerSize { get; set; } = 5;
        public bool IsVisibleInLegend { get; set; } = true;
        /// <summary>
        /// Neither ChartArea nor Legend is read by this Chart.
        /// </summary>
        public string ChartArea { get; set; } = "";
        public string Legend { get; set; } = "";
        public DataPointCollection Points { get; }
    }
}
