/*
 * Builds the dashboard's invoice statistics and chart series from the database. The constructor
 * sets the axis and label formatters and then starts RefrshChartView on a background task.
 * RefrshChartView reads two counts from Db and runs one pass per series. Each pass fetches history
 * rows with its own filter argument, records a row count and a share of the history count, and
 * groups the rows by the date part of Ts into one point per day. In each point, X is the OLE
 * Automation date and Y is the number of rows on that day. IsLoading is true while the refresh
 * runs.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LiveCharts;
using LiveCharts.Defaults;
using NLog;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using TaskEx = System.Threading.Tasks.Task;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.BillingAssistant.Views;
using peldavik.windows.dzfp.DB;
namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class ChartViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by the catch in RefrshChartView, which logs the exception message.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public Func<ChartPoint, string> PointLabel { get; set; }
        public Func<double, string> Formatter { get; set; }
        public Func<double, string> Formatter2 { get; set; }
        /// <summary>
        /// Share of the history count held by this filter's rows, rounded to four decimals; stays 0
        /// when the filter returns no rows.
        /// </summary>
        private double _PTPercent = 0;
        public double PTPercent
        {
            get { return _PTPercent; }
            set
            {
                _PTPercent = value;
                RaisePropertyChanged<string>("PTPercent");
            }
        }
        private double _DZPercent = 0;
        public double DZPercent
        {
            get { return _DZPercent; }
            set
            {
                _DZPercent = value;
                RaisePropertyChanged<string>("DZPercent");
            }
        }
        private double _ZPPercent = 0;
        public double ZPPercent
        {
            get { return _ZPPercent; }
            set
            {
                _ZPPercent = value;
                RaisePropertyChanged<string>("ZPPercent");
            }
        }
        /// <summary>
        /// Integer percent; the cast in RefrshChartView truncates instead of rounding.
        /// </summary>
        private int _SuccessPercent;
        public int SuccessPercent
        {
            get { return _SuccessPercent; }
            set
            {
                _SuccessPercent = value;
                RaisePropertyChanged<int>("SuccessPercent");
            }
        }
        /// <summary>
        /// Per-day point series; the calculation passes only append to them and never clear them.
        /// </summary>
        public ChartValues<ObservablePoint> PTInvoice { get; set; } = new ChartValues<ObservablePoint>();

        public ChartValues<ObservablePoint> DZInvoice { get; set; } = new ChartValues<ObservablePoint>();

        public ChartValues<ObservablePoint> ZPInvoice { get; set; } = new ChartValues<ObservablePoint>();

        public ChartValues<ObservablePoint> TotalInvoice { get; set; } = new ChartValues<ObservablePoint>();
        /// <summary>
        /// Holds one value after a refresh, the row count for the filter; that value is appended
        /// even when the count is 0.
        /// </summary>
        private ChartValues<int> _PtInvoiceCount = new ChartValues<int>();

        public ChartValues<int> PtInvoiceCount
        {
            get { return _PtInvoiceCount; }
            set
            {
                _PtInvoiceCount = value;
                RaisePropertyChanged<int>("PtInvoiceCount");
            }
        }
        private ChartValues<int> _DzInvoiceCount = new ChartValues<int>();

        public ChartValues<int> DzInvoiceCount
        {
            get { return _DzInvoiceCount; }
            set
            {
                _DzInvoiceCount = value;
                RaisePropertyChanged<int>("DzInvoiceCount");
            }
        }

        private ChartValues<int> _ZpInvoiceCount = new ChartValues<int>();

        public ChartValues<int> ZpInvoiceCount
        {
            get { return _ZpInvoiceCount; }
            set
            {
                _ZpInvoiceCount = value;
                RaisePropertyChanged<int>("ZpInvoiceCount");
            }
        }

        /// <summary>
        /// Set to true at the start of a refresh and back to false on both the success and the
        /// exception path.
        /// </summary>
        private bool _IsLoading;

        public bool IsLoading
        {
            get { return _IsLoading; }
            set { _IsLoading = value; RaisePropertyChanged<string>("IsLoading"); }
        }
        public ChartViewModel()
        {
            // Turns an axis value back into a date string; it is the inverse of the ToOADate call
            // used to build each point's X.
            Formatter = value => DateTime.FromOADate(value).ToString("yyyy-MM-dd");
            // Prefixes a fixed label to the raw axis value.
            Formatter2 = value => "当日开票数量"+value.ToString();
            // A point with Y 12 and Participation 0.25 shows as 12 followed by 25 percent in
            // parentheses, formatted with the current culture's percent style.
            PointLabel = chartPoint => string.Format("{0} ({1:P})", chartPoint.Y, chartPoint.Participation);
            // Not awaited, so the constructor returns before any data is loaded and the series
            // fill in later.
            TaskEx.Factory.StartNew(()=> {
                this.RefrshChartView();
            });
        }
        #region ICommand Command

        /// <summary>
        /// Each get builds a new RelayCommand that resolves HomeViewModel through the service
        /// locator and asks it to navigate to the menu with the given name.
        /// </summary>
        public System.Windows.Input.ICommand NaviCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CommonServiceLocator.ServiceLocator.Current.GetInstance<HomeViewModel>().NaviMenuByName("已开票");
                });
            }
        }


        /// <summary>
        /// Shows AboutDialog in the dialog host whose identifier is "Root".
        /// </summary>
        public ICommand AboutCommand
        {
            get
            {
                return new RelayCommand(() =>
                {

                    DialogHost.ShowHost(new AboutDialog(), "Root");
                });
            }
        }
        #endregion
        private void RefrshChartView()
        {
            try
            {
                IsLoading = true;
                // Used as the page size for every history query and as the divisor for every
                // category percent.
                var hisCount = Db.GetInstance().GetInvoiceHisPageCount();
                var total = Db.GetInstance().GetInvoicePageCount();
                // If any step throws, the remaining steps are skipped, but series already filled
                // keep their points.
                this.CalcutePTInvoice(hisCount);
                this.CalcuteDZInvoice(hisCount);
                this.CalcuteZPInvoice(hisCount);
                this.CalcuteTotalInvoice(hisCount);
                // Guards the division below; when both counts are 0, SuccessPercent keeps its
                // earlier value.
                if ((total+hisCount) != 0)
                {
                    // The + 0.0 forces floating division. For example, hisCount 30 and total 10
                    // give 30 / 40 * 100 = 75; 2 of 3 gives 66.66…, stored as 66.
                    this.SuccessPercent = (int)(hisCount / (total+hisCount + 0.0) * 100);
                }
                IsLoading = false;
            }catch(Exception ex)
            {
                // Clears the loading flag so the view does not stay in its loading state after a
                // failure.
                IsLoading = false;
                logger.Error(ex.Message);
            }
            
        }
        /// <summary>
        /// Passes empty filter arguments and skips the Reverse step that the three category passes
        /// use.
        /// </summary>
        private void CalcuteTotalInvoice(int hisCount)
        {
            var hisList = Db.GetInstance().GetInvoiceHisPageInfo(0, hisCount, "", "");
            if(hisList.Count() != 0)
            {
                // Keeps the text before the first space of Ts as the day key, so all rows stamped
                // on one day share a group.
                var groupUser = hisList.Select(x => new { kqrq = x.Ts.Split(' ')[0] }).GroupBy(x => x.kqrq);
                foreach (var item2 in groupUser)
                {

                    DateTime dateOnly = DateTime.MinValue;
                    try
                    {
                        // Two date layouts are accepted. If the second also fails, the
                        // FormatException reaches the catch in RefrshChartView and the rest of the
                        // refresh is skipped.
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy/M/d", CultureInfo.InvariantCulture);
                    }
                    // The date becomes a day count as a double, so Formatter can turn the axis
                    // value back into the same date.
                    var aaa = dateOnly.ToOADate();
                    var item = new ObservablePoint()
                    {
                        X = aaa,
                        Y = item2.Count()
                    };
                    this.TotalInvoice.Add(item);
                }
            }
         
        }
        /// <summary>
        /// Records its count before the Reverse step, unlike the PT and DZ passes; the count is the
        /// same either way.
        /// </summary>
        private void CalcuteZPInvoice(int hisCount)
        {
            var hisList = Db.GetInstance().GetInvoiceHisPageInfo(0, hisCount, "4", "");
            this.ZpInvoiceCount.Add(hisList.Count());
            // GroupBy keeps the order in which keys are first seen, so reversing the rows reverses
            // the order in which day points are appended.
            hisList = hisList.Reverse();
            if (hisList.Count() != 0)
            {
                // For example, 7 rows out of a history count of 30 gives 23.3333.
                this.ZPPercent = Math.Round(hisList.Count() / (hisCount + 0.0) * 100, 4);
                var groupUser = hisList.Select(x => new { kqrq = x.Ts.Split(' ')[0] }).GroupBy(x => x.kqrq);
                foreach (var item2 in groupUser)
                {

                    DateTime dateOnly = DateTime.MinValue;
                    try
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy/M/d", CultureInfo.InvariantCulture);
                    }
                    var aaa = dateOnly.ToOADate();
                    var item = new ObservablePoint()
                    {
                        X = aaa,
                        Y = item2.Count()
                    };
                    this.ZPInvoice.Add(item);
                }
            }
          
        }

        /// <summary>
        /// Same steps as CalcutePTInvoice with filter argument "1", writing to DzInvoiceCount,
        /// DZPercent and DZInvoice.
        /// </summary>
        private void CalcuteDZInvoice(int hisCount)
        {
            var hisList = Db.GetInstance().GetInvoiceHisPageInfo(0, hisCount, "1","");
            hisList = hisList.Reverse();
            this.DzInvoiceCount.Add(hisList.Count());
            if (hisList.Count() != 0)
            {
                this.DZPercent = Math.Round(hisList.Count() / (hisCount + 0.0) * 100, 4);
                var groupUser = hisList.Select(x => new { kqrq = x.Ts.Split(' ')[0] }).GroupBy(x => x.kqrq);
                foreach (var item2 in groupUser)
                {

                    DateTime dateOnly = DateTime.MinValue;
                    try
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy/M/d", CultureInfo.InvariantCulture);
                    }
                    var aaa = dateOnly.ToOADate();
                    var item = new ObservablePoint()
                    {
                        X = aaa,
                        Y = item2.Count()
                    };
                    this.DZInvoice.Add(item);
                }
            }
           
        }

        /// <summary>
        /// Fetches rows with filter argument "3", reverses them, appends their count, and, when
        /// rows exist, sets PTPercent and adds one PTInvoice point per day.
        /// </summary>
        private void CalcutePTInvoice(int hisCount)
        {
            var hisList = Db.GetInstance().GetInvoiceHisPageInfo(0, hisCount, "3","");
            hisList = hisList.Reverse();
            this.PtInvoiceCount.Add(hisList.Count());
            if (hisList.Count() != 0)
            {
                this.PTPercent = Math.Round(hisList.Count() / (hisCount + 0.0) * 100, 4);
                var groupUser = hisList.Select(x => new { kqrq = x.Ts.Split(' ')[0] }).GroupBy(x => x.kqrq);
                foreach (var item2 in groupUser)
                {

                    DateTime dateOnly = DateTime.MinValue;
                    try
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        dateOnly = DateTime.ParseExact(item2.Key.Trim(), "yyyy/M/d", CultureInfo.InvariantCulture);
                    }
                    var aaa = dateOnly.ToOADate();
                    var item = new ObservablePoint()
                    {
                        X = aaa,
                        Y = item2.Count()
                    };
                    this.PTInvoice.Add(item);
                }
            }
        }
    }
  

}
