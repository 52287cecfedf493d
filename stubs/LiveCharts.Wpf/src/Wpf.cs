// Stand-in for LiveCharts.Wpf (the chart controls), which no registry here serves.
// A chart is a plain Control with the properties the client's XAML and code set; it draws nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// One series of values with its caption and colours.
    /// </summary>
    public abstract class Series
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public bool DataLabels { get; set; }
    }

    public class PieSeries : Series
    {
        public double Width { get; set; }
    }

    public class ColumnSeries : Series
    {
    }

    /// <summary>
    /// An axis with its labels.
    /// </summary>
    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty =
            DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(Axis));

        public IList<string> Labels
        {
            get { return (IList<string>)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }
}

namespace LiveCharts.Wpf.Charts.Base
{
    /// <summary>
    /// What every chart has: its series, legend, tooltip and animation switch.
    /// </summary>
    public abstract class Chart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(Chart));

        public static readonly DependencyProperty LegendLocationProperty =
            DependencyProperty.Register(nameof(LegendLocation), typeof(LegendLocation), typeof(Chart));

        protected Chart()
        {
            DataTooltip = new UserControl();
            ChartLegend = new UserControl();
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public LegendLocation LegendLocation
        {
            get { return (LegendLocation)GetValue(LegendLocationProperty); }
            set { SetValue(LegendLocationProperty, value); }
        }

        public UserControl DataTooltip { get; set; }
        public UserControl ChartLegend { get; set; }
        public bool DisableAnimations { get; set; }

        /// <summary>
        /// Raised when a point is clicked.
        /// </summary>
        public event DataClickHandler DataClick;
    }
}

namespace LiveCharts.Wpf
{
    public class PieChart : Charts.Base.Chart
    {
    }

    public class CartesianChart : Charts.Base.Chart
    {
        public CartesianChart()
        {
            AxisX = new AxesCollection();
        }

        public AxesCollection AxisX { get; set; }
        public ZoomingOptions Zoom { get; set; }
        public PanningOptions Pan { get; set; }
    }
}
