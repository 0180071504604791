/*
 * Registers the application's view models in SimpleIoc and exposes them as properties for XAML
 * binding. The static constructor also points ServiceLocator at SimpleIoc and creates the global
 * event manager before any view model is resolved. InitlizeBaseDevice detects the tax device and
 * stores it in ServiceDataContext for the business layer.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.Contract.Event;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    /// <summary>
    /// 视图模型定位器（App.xaml 中的资源 Locator），启动时登记各视图模型
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// 启动时识别的设备类型，在创建任何窗口之前设置
        /// </summary>
        public static DeviceType deviceType;

        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            // 登录等插件事件挂在全局事件管理器上（登录成功时 EventMgr.GEventMgr.loginEvent.DoLogon），启动时创建
            EventMgr.GetInstance();
            SimpleIoc.Default.Register<HomeViewModel>();
            SimpleIoc.Default.Register<LoginViewModel>();
            SimpleIoc.Default.Register<PasswordConfirmViewModel>();
            SimpleIoc.Default.Register<ChartViewModel>();
            SimpleIoc.Default.Register<PrintLogViewModel>();
            SimpleIoc.Default.Register<TaxLoadingViewModel>();
        }

        /// <summary>
        /// GetInstance without a key returns the same instance each time, so every binding to Home
        /// shares one HomeViewModel.
        /// </summary>
        public HomeViewModel Home => ServiceLocator.Current.GetInstance<HomeViewModel>();

        public LoginViewModel Login => ServiceLocator.Current.GetInstance<LoginViewModel>();

        public PasswordConfirmViewModel PasswordConfirm => ServiceLocator.Current.GetInstance<PasswordConfirmViewModel>();

        public ChartViewModel Chart => ServiceLocator.Current.GetInstance<ChartViewModel>();

        public PrintLogViewModel PrintLog => ServiceLocator.Current.GetInstance<PrintLogViewModel>();

        public TaxLoadingViewModel TaxLoading => ServiceLocator.Current.GetInstance<TaxLoadingViewModel>();

        /// <summary>
        /// 识别并创建税控设备，交给业务层共用
        /// </summary>
        public static void InitlizeBaseDevice()
        {
            // Each call asks for the device again and replaces the shared one; CheckUsbView calls
            // this on every retry.
            ServiceDataContext.TaxDevice = AbstractTaxDevice.GetTaxDevice();
        }
    }
}
