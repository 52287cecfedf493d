// Stand-in for LiveCharts (the chart data types), which no registry here serves.
// Only the members the client uses: series collections, chart values, observable values and the
// options a chart is given. Nothing is drawn from them; the values are kept for the chart controls.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace LiveCharts
{
    /// <summary>
    /// The values of one series; any value can be added through IList.
    /// </summary>
    public interface IChartValues : IList
    {
    }

    /// <summary>
    /// A typed list of chart values.
    /// </summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    /// <summary>
    /// The series a chart shows.
    /// </summary>
    public class SeriesCollection : ObservableCollection<Wpf.Series>
    {
    }

    /// <summary>
    /// Where a chart puts its legend.
    /// </summary>
    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }

    public enum ZoomingOptions
    {
        None,
        X,
        Y,
        Xy
    }

    public enum PanningOptions
    {
        None,
        X,
        Y,
        Xy
    }

    /// <summary>
    /// A point of a series, handed to DataClick.
    /// </summary>
    public class ChartPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Where the point is drawn, in pixels.
        /// </summary>
        public Point ChartLocation { get; set; }
    }

    /// <summary>
    /// Handles a click on a point of a chart.
    /// </summary>
    public delegate void DataClickHandler(object sender, ChartPoint chartPoint);
}

namespace LiveCharts.Defaults
{
    /// <summary>
    /// A value that tells when it changes.
    /// </summary>
    public class ObservableValue : INotifyPropertyChanged
    {
        private double _value;

        public ObservableValue()
        {
        }

        public ObservableValue(double value)
        {
            _value = value;
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
