/*
 * Checks for the USB key on a background task when the window loads, then continues on the UI
 * thread. The task returns null on success, an empty string when no key number was read, or the
 * exception text; any non-null result shows the retry message and enables Retry. On success the
 * window hides, runs the password confirmation dialog to completion, then closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// USB Key 启动：检测到 Key 并初始化设备后，进入与税控盘相同的窗口流程
    /// </summary>
    public partial class CheckUsbView : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public CheckUsbView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CheckDevice();
        }

        private void CheckDevice()
        {
            // Retry stays disabled while a check runs, so checks cannot overlap.
            RetryButton.IsEnabled = false;
            Message.Text = "正在检测USB Key，请稍候……";
            // The continuation is scheduled on the captured UI context, where the controls may be
            // touched.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ViewModelLocator.InitlizeBaseDevice();
                    // 没有插 Key 时初始化不报错，Key 号为空
                    return string.IsNullOrEmpty(ServiceDataContext.TaxDevice.TaxCardSettingId) ? "" : null;
                }
                catch (Exception ex)
                {
                    logger.Error("CheckUsbView:" + ex.Message + ",stacktrace:" + ex.StackTrace);
                    return ex.Message;
                }
            }).ContinueWith(t =>
            {
                if (t.Result != null)
                {
                    Message.Text = "未检测到USB Key，请插入后重试。" + t.Result;
                    RetryButton.IsEnabled = true;
                    return;
                }
                // Hiding first keeps this window out of sight while the modal dialog blocks; Close
                // runs only after that dialog returns.
                this.Hide();
                InitWindowHelper.InitWindow(null);
                this.Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            CheckDevice();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
