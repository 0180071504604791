// Stand-in for LiveCharts / LiveCharts.Wpf 0.9 (not served here): only the types the program's
// chart view model and tooltip use. The series values are observable collections a chart can bind.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    /// <summary>A point of a drawn series, as handed to label formatters.</summary>
    public class ChartPoint
    {
        public double Y { get; set; }
        /// <summary>Share of this point in the sum of its series (0..1).</summary>
        public double Participation { get; set; }
    }

    public enum TooltipSelectionMode
    {
    }
}

namespace LiveCharts.Defaults
{
    public class ObservablePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>What a tooltip is shown: the points under the pointer.</summary>
    public class TooltipData
    {
        public System.Collections.Generic.List<ChartPoint> Points { get; set; }
    }

    public interface IChartTooltip : INotifyPropertyChanged
    {
        TooltipData Data { get; set; }
        TooltipSelectionMode? SelectionMode { get; set; }
    }
}
