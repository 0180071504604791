/*
 * Sets up and starts the billing assistant. First it installs global exception logging, registers
 * crash-dump settings with Windows Error Reporting and clears old logs. It quits if another
 * process with the same entry-assembly name is already running. Next it branches on the detected
 * device type: it either shows a USB check dialog, or initialises the base device and opens a
 * setup view or the main window, depending on whether a config file exists. Unhandled exceptions
 * all reach the NLog logger, and dispatcher ones also show a message and end the process.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using peldavik.windows.dzfp.Business.Service;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Asset.Controls;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.BillingAssistant.Views;


namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Installed before anything else so that failures in the later startup steps are
            // logged.
            SetupExceptionHandling();
            SetUpDumpRegister();
            var service = new LogService();
            service.ClearLog();//清除日志文件
            Process[] processes = Process.GetProcesses();
            string processName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
            // The running process is itself in the list, so a count above one means another
            // instance is already open; for example, two matching processes make this one shut
            // down before any window is shown.
            if (processes.Where(p => p.ProcessName.Equals(processName)).Count() > 1)
            {
                Application.Current.Shutdown();
                return;
            }
            DeviceType deviceType = DeviceHelper.GetDeviceType();
            // Stored before either branch so that code created afterwards can read the device
            // type.
            ViewModelLocator.deviceType = deviceType;
            if (deviceType == DeviceType.USBkey)
            {
                CheckUsbView window = new CheckUsbView();
                window.ShowDialog();
            }
            else
            {
                ViewModelLocator.InitlizeBaseDevice();
                // Without a config file the setup view is shown modally and startup ends there
                // instead of opening the main window.
                if (!ConfigFileHelper.ExistConfig())
                {
                    LoadView loadView = new LoadView();
                    loadView.ShowDialog();
                    return;
                }
                InitWindow();
            }
        }

        private static void InitWindow()
        {
            InitWindowHelper.InitWindow(null);
        }

        public void LoadDb()
        {
            // Runs on a thread-pool task, so the caller returns at once and any failure is only
            // logged, never rethrown.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var configFolder = ConfigFileHelper.ConfigFolder();
                    if (Directory.Exists(configFolder))
                    {
                        var di = new DirectoryInfo(configFolder);
                        var fileClientDb = di.GetFiles().Where(x => x.Name == "clientdb.dll").FirstOrDefault();
                        // An existing backup is deleted first because File.Copy without the
                        // overwrite flag throws when the target already exists.
                        if (di.GetFiles().Any(x => x.Name == "clidendback.dll"))
                        {
                            File.Delete(di.FullName + "clidendback.dll");
                        }
                        if (fileClientDb != null)
                        {
                            File.Copy(fileClientDb.FullName, di.FullName + "clidendback.dll");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("copyclientdb 失败，" + ex.Message);
                }
            });
        }

        private void SetUpDumpRegister()
        {
            try
            {
                logger.Info("setupdumpregister");
                // The explicit 64-bit view makes a 32-bit process write the same LocalDumps key
                // that Windows Error Reporting reads, instead of the redirected WOW6432Node copy.
                var lki = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var keyName = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
                var key = lki.OpenSubKey(keyName, true);
                if (key == null)
                {
                    key = lki.CreateSubKey(keyName);
                }
                if (key != null)
                {
                    string appName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
                    // Windows Error Reporting matches per-application settings by executable file
                    // name, so ".exe" is appended to the assembly name.
                    var subKey = key.CreateSubKey(appName + ".exe");
                    subKey.SetValue("DumpType", 1);
                    // ExpandString keeps %LOCALAPPDATA% unexpanded, so Windows resolves it when a
                    // dump is written.
                    subKey.SetValue("DumpFolder", @"%LOCALAPPDATA%\peldavikFP\" + appName + @"\CrashDumps", RegistryValueKind.ExpandString);
                    subKey.SetValue("DumpCount", 3);
                    logger.Info("setupdumpregisterend");
                }
            }
            catch (Exception exc)
            {
                // Any failure here, such as lacking write access to HKLM, is only logged and
                // startup continues.
                logger.Error("SetUpDumpRegister Message: " + exc.Message + Environment.NewLine + "StackTrace: " + exc.StackTrace + Environment.NewLine + "InnerException: " + exc.InnerException);
            }
        }

        private void SetupExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain");
            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Current.DispatcherUnhandledException");
                DispatcherUnhandledExceptionHandler(s, e);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
        }

        void LogUnhandledException(Exception exception, string source)
        {
            // Fallback text, used when reading the assembly name or version fails.
            string message = "未知异常 (" + source + ")";
            try
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = string.Format("未知异常 ({0}) in {1} v{2}", source, assemblyName.Name, assemblyName.Version);
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("LogUnhandledException: {0}", ex));
            }
            finally
            {
                // Placed in finally so the fatal entry is written even if building the richer
                // message threw.
                logger.Fatal(string.Format("{0}:{1}ex.message:{2}{3}{4}{5}{6}", message, Environment.NewLine, exception.Message, Environment.NewLine, exception.StackTrace, Environment.NewLine, exception.InnerException));
            }
        }

        private void DispatcherUnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled suppresses WPF's default crash behaviour; instead the
            // process exits with -1 after the user dismisses the message.
            e.Handled = true;
            Exception ex = e.Exception;
            logger.Error("DispatcherUnhandledException StackTrace:" + ex.StackTrace);
            if (ex.InnerException != null)
            {
                logger.Error("DispatcherUnhandledException InnerException:" + ex.InnerException.Message);
            }
            else
            {
                logger.Error("DispatcherUnhandledException InnerException:null");
            }
            //传入的消息文本， 标题文本

            DialogHelper.ShowOK(string.Format("发生了未知的错误，请分析安装目录下的日志文件查找原因：{0}", ex.Message), "SOS");

            // 退出应用
            Environment.Exit(-1);
        }
    }
}
