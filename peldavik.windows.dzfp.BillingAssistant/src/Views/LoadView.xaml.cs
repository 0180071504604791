/*
 * A loading window that runs setup on a background task: it matches the preview config and runs
 * Db.RefreshTerId for the current device's TaxCardSettingId. It then hides itself on the UI
 * thread, calls InitWindowHelper.InitWindow and closes. Errors in the background work are only
 * logged, so the next step runs either way.
 */
using System;
using System.Windows;
using NLog;
using System.Threading.Tasks;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.TaxDevice;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// Interaction logic for LoadView.xaml
    /// </summary>
    public partial class LoadView : Window
    {
        /// <summary>
        /// 日志记录
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public LoadView()
        {
            InitializeComponent();
            // The task is started and not awaited, so the constructor returns and the window can
            // show while the work runs.
            var l = Task.Factory.StartNew(() =>
            {
                try
                {
                    AppConfigHelper.MatchPreviewConfig();
                    var device = AbstractTaxDevice.GetTaxDevice();
                    logger.Info("开始进行迁移历史数据。");
                    Db.RefreshTerId(device.TaxCardSettingId);
                    logger.Info("迁移历史数据完成。");

                }
                catch (Exception ex)
                {
                    logger.Error("LoadView:" + ex.Message + ",stacktrace:" + ex.StackTrace);
                }
                finally
                {
                    // The finally block runs after success or failure. Invoke is needed because
                    // window methods must run on the UI thread, not the task's thread. Hide comes
                    // before InitWindow, and Close runs last.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Hide();
                        //显示
                        InitWindowHelper.InitWindow(null);
                        this.Close();

                    }));
                }
            });

        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check before calling it.
        /// </summary>
        private void WinMove_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
    }
}
