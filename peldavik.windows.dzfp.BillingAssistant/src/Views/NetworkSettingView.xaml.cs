/*
 * Edits the application's network and startup settings in a dialog. The constructor copies the
 * saved values from AppConfigHelper into the Settings object stored in this view's resources under
 * the key Settings. OnConfirm trims the address and port, saves that object, updates the current
 * user's Run registry key to match the start-with-system flag, and closes the dialog. OnCancel
 * only closes it.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// NetworkSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkSettingView : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        public NetworkSettingView()
        {
            InitializeComponent();
            //加载配置项
            var settings = this.Resources["Settings"] as Settings;
            var _settings= AppConfigHelper.GetInstance().GetSettings();
            // If the resource is missing or is not a Settings, nothing is copied.
            if (settings != null)
            {
                settings.IpAddress = _settings.IpAddress;
                settings.Port = _settings.Port;
                settings.UpdateUrl = _settings.UpdateUrl;
                settings.StartUpOnAppSystemStart = _settings.StartUpOnAppSystemStart;
                settings.StartServiceOnLogin = _settings.StartServiceOnLogin;
                settings.LoginOnAppStart = _settings.LoginOnAppStart;
                settings.ApplyTaxIncluded = _settings.ApplyTaxIncluded;
                settings.UpOfdUrl = _settings.UpOfdUrl;
            }
        }

        /// <summary>
        /// 刷新状态
        /// </summary>
        public void RefreshEnable()
        {

        }

        /// <summary>
        /// 确认配置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            var settings = this.Resources["Settings"] as Settings;
            // Trim throws if IpAddress or Port is null, and a missing resource leaves settings
            // null here; in either case nothing is saved.
            settings.IpAddress = settings.IpAddress.Trim();
            settings.Port = settings.Port.Trim();
            AppConfigHelper.GetInstance().SaveSettings(settings);
            // The registry work runs after saving, and SetStartup logs its own failures, so a
            // registry error never blocks the save or the close.
            SetStartup(settings);
            DialogHost.Close(this);
        }

        private void SetStartup(Settings settings)
        {
            try
            {
                // Opens the per-user Run key for writing and removes the fixed YYEinvoiceClient
                // value; passing false means a missing value does not throw.
                var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                runKey?.DeleteValue("YYEinvoiceClient", false);
                Microsoft.Win32.RegistryKey rk =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                string path = System.Reflection.Assembly.GetEntryAssembly().Location;
                var appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                // The entry is named after the executing assembly and points at the executable
                // path. When the flag is off, that same entry is deleted, again without failing if
                // it is absent.
                if (settings.StartUpOnAppSystemStart && path != null)
                {
                    var executablePath = System.Windows.Forms.Application.ExecutablePath;
                    rk?.SetValue(appName, executablePath, Microsoft.Win32.RegistryValueKind.ExpandString);
                }
                else
                {
                    rk?.DeleteValue(appName, false);
                }

            }
            catch (Exception exp)
            {
                logger.Error($"Message: {exp.Message}{Environment.NewLine}StackTrace: {exp.StackTrace}{Environment.NewLine}InnerException: {exp.InnerException?.ToString()}");
            }
        }

        /// <summary>
        /// 取消配置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogHost.Close(this);
        }
    }
}
