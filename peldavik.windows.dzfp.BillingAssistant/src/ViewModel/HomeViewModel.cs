/*
 * Drives the main window: it builds a fixed side menu, swaps the displayed page, and starts or
 * stops the background services. Each menu item holds a view type's full name, which
 * NaviMenuByName resolves by reflection, opening Window types as modal dialogs and caching other
 * views on the menu item. The constructor registers Messenger handlers and fills the
 * NoticeEventClass callbacks, so background code can raise popups, refresh the print log or stop
 * services; these callbacks are marshalled onto the UI dispatcher. ServiceButtonText is updated
 * after each start or stop.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using peldavik.windows.dzfp.BillingAssistant.Views;
using peldavik.windows.dzfp.BillingAssistant.Views.CardSetting;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    /// <summary>
    /// 主窗口：侧边菜单与页面切换；登录后启动后台服务，并接收后台的通知（弹窗、刷新、停止服务）
    /// </summary>
    public class HomeViewModel : ViewModelBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One BackgroundServices instance owned by this view model; start, stop and the toggle
        /// command all act on it, so IsRunning reflects the last call.
        /// </summary>
        private readonly BackgroundServices services = new BackgroundServices();

        public ObservableCollection<MenuItemModel> Menus { get; } = new ObservableCollection<MenuItemModel>();

        private object _CurrentView;
        /// <summary>
        /// 当前显示的页面
        /// </summary>
        public object CurrentView
        {
            get => _CurrentView;
            set
            {
                _CurrentView = value;
                RaisePropertyChanged(nameof(CurrentView));
            }
        }

        private string _AuthStatus = "税局未认证";
        public string AuthStatus
        {
            get => _AuthStatus;
            set
            {
                _AuthStatus = value;
                RaisePropertyChanged(nameof(AuthStatus));
            }
        }

        private string _ServiceButtonText = "启动服务";
        public string ServiceButtonText
        {
            get => _ServiceButtonText;
            set
            {
                _ServiceButtonText = value;
                RaisePropertyChanged(nameof(ServiceButtonText));
            }
        }

        public HomeViewModel()
        {
            Menus.Add(new MenuItemModel { MenuHeader = "首页", TargetViewName = typeof(ChartView).FullName });
            Menus.Add(new MenuItemModel { MenuHeader = "打印日志", TargetViewName = typeof(PrintLogView).FullName });
            // The settings page type is chosen from the detected device once, when this view model
            // is built.
            Menus.Add(new MenuItemModel { MenuHeader = "税控设置", TargetViewName = GetSettingCardName() });
            Menus.Add(new MenuItemModel { MenuHeader = "余量预警", TargetViewName = typeof(FPRemainWarning).FullName });

            // Other view models switch pages by sending a menu header with the NaviView token;
            // unknown headers are only logged.
            Messenger.Default.Register<string>(this, "NaviView", NaviMenuByName);
            // StartAuth sets the in-progress text whatever its payload; ChangeAuth sets
            // authenticated or not from its bool.
            Messenger.Default.Register<bool>(this, "StartAuth", _ => AuthStatus = "税局认证中");
            Messenger.Default.Register<bool>(this, "ChangeAuth", success => AuthStatus = success ? "税局已认证" : "税局未认证");

            NoticeEventClass.ShowPopMsg = ShowPopMsg;
            // A refresh request becomes an UpdatePrintLogs message with an empty string payload,
            // for whatever listens on that token.
            NoticeEventClass.RefreshInvoice = () => Messenger.Default.Send("", "UpdatePrintLogs");
            NoticeEventClass.StopServices = msg =>
            {
                // 在IM的处理中调用：停止服务会关闭连接，放到界面线程上，让处理先回复平台
                Application.Current.Dispatcher.BeginInvoke(new Action(StopServices));
                // ShowPopMsg also queues onto the dispatcher, behind the stop queued just above.
                ShowPopMsg(msg, "提示");
            };

            // Opens the home page first; StartServiceOnLogin comes from Settings.json, or from the
            // defaults when that file is absent.
            NaviMenuByName("首页");
            if (AppConfigHelper.GetInstance().GetSettings().StartServiceOnLogin)
            {
                StartServices();
            }
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand; the toggle decides from
        /// services.IsRunning at click time.
        /// </summary>
        public ICommand ServiceCommand => new RelayCommand(() =>
        {
            if (services.IsRunning)
            {
                StopServices();
            }
            else
            {
                StartServices();
            }
        });

        /// <summary>
        /// 主窗口关闭时停止后台服务
        /// </summary>
        public ICommand ClosedCommand => new RelayCommand(StopServices);

        /// <summary>
        /// 按菜单标题切换页面；窗口类的菜单打开窗口
        /// </summary>
        public void NaviMenuByName(string header)
        {
            // Searches top-level menus, then their Children, and takes the first matching header;
            // SelectMany needs every Children collection to be non-null.
            var menu = Menus.Concat(Menus.SelectMany(m => m.Children)).FirstOrDefault(m => m.MenuHeader == header);
            if (menu == null)
            {
                logger.Info("没有菜单：" + header);
                return;
            }
            // TargetViewName is a full type name looked up only in this assembly.
            var type = typeof(HomeViewModel).Assembly.GetType(menu.TargetViewName);
            // Window targets open as modal dialogs owned by the main window and are not cached;
            // CurrentView stays unchanged.
            if (typeof(Window).IsAssignableFrom(type))
            {
                var window = (Window)Activator.CreateInstance(type);
                window.Owner = Application.Current.MainWindow;
                window.ShowDialog();
                return;
            }
            // Other views are created once and reused on later navigation, so a page keeps its
            // state across menu switches.
            if (menu.TargetView == null)
            {
                menu.TargetView = new ContentControl { Content = Activator.CreateInstance(type) };
            }
            CurrentView = menu.TargetView;
        }

        private void StartServices()
        {
            try
            {
                // Start reports failure by returning false with its reasons in ErrorMsg, joined
                // here with a Chinese semicolon; exceptions are logged and shown instead.
                if (!services.Start())
                {
                    ShowPopMsg("服务启动失败：" + string.Join("；", services.ErrorMsg), "提示");
                }
            }
            catch (Exception ex)
            {
                logger.Error("StartServices:" + ex.Message + ",stacktrace:" + ex.StackTrace);
                ShowPopMsg("服务启动失败：" + ex.Message, "提示");
            }
            // The button text follows IsRunning whether the start succeeded, failed or threw.
            ServiceButtonText = services.IsRunning ? "停止服务" : "启动服务";
        }

        private void StopServices()
        {
            services.Stop();
            ServiceButtonText = "启动服务";
        }

        /// <summary>
        /// 后台线程也会调用，在界面线程打开提示窗口
        /// </summary>
        private void ShowPopMsg(string msg, string title)
        {
            // BeginInvoke returns at once, so background callers don't wait; Show is modeless, so
            // several messages can be open together.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                new MessageWindow(msg) { Title = title }.Show();
            }));
        }

        private static string GetSettingCardName()
        {
            // HX tax card and HX key share the HX card, Ukey and BWKey have their own cards, and
            // any other device type gets the BW card.
            switch (AbstractTaxDevice.GetDeviceType())
            {
                case Contract.Enums.DeviceType.HXTaxcard:
                case Contract.Enums.DeviceType.HXKey:
                    return typeof(HxSettingCard).FullName;
                case Contract.Enums.DeviceType.Ukey:
                    return typeof(UkeySettingCard).FullName;
                case Contract.Enums.DeviceType.BWKey:
                    return typeof(BwServerSettingCard).FullName;
                default:
                    return typeof(BwSettingCard).FullName;
            }
        }
    }
}
