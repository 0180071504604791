/*
 * A custom LiveCharts tooltip whose XAML binds to its own Data property; when the chart assigns
 * Data, the change notification refreshes the view.
 */
using LiveCharts;
using LiveCharts.Wpf;
using System.Windows.Controls;
using System.ComponentModel;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// Interaction logic for CustomersTooltip.xaml
    /// </summary>
    public partial class CustomersTooltip : UserControl, IChartTooltip, INotifyPropertyChanged
    {
        private TooltipData _data;

        public CustomersTooltip()
        {
            InitializeComponent();
            // Making the control its own DataContext lets the XAML bind directly to Data.
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TooltipData Data
        {
            get => _data;
            set
            {
                _data = value;
                // Without this notification the bound view would keep showing the previous values.
                OnPropertyChanged(nameof(Data));
            }
        }

        /// <summary>
        /// A plain property that raises no change notification.
        /// </summary>
        public TooltipSelectionMode? SelectionMode { get; set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
