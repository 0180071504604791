/*
 * A base window that can be dragged by its background and that watches USB device changes. When
 * loaded, it creates a UsbDetector, hooks the detector's handler into the window's message loop,
 * and registers for device notifications on the window handle. The detector's StateChanged events
 * then call back into this class. Arrival of a non-volume device calls the overridable
 * InertTaxdevice, which does nothing here.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using peldavik.windows.dzfp.Asset.Controls;
using peldavik.windows.dzfp.Monitor.monitor;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    public class WindowBase : Window
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        private  UsbDetector usbDetector;

        public WindowBase()
        {
            this.Loaded += WindowBase_Loaded;
            this.MouseLeftButtonDown += WindowBase_MouseLeftButtonDown;
        }

        private void WindowBase_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the button state is checked
            // first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            usbDetector = new UsbDetector();
            usbDetector.StateChanged += usbDetector_StateChanged;
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // This needs a window handle, which exists by the time Loaded fires; in the
            // constructor, Handle would still be zero.
            HwndSource source = HwndSource.FromHwnd(helper.Handle);
            HwndSourceHook hook = new HwndSourceHook(usbDetector.HwndHandler);
            source.AddHook(hook);
            //注册设备卸载
            usbDetector.RegisterDeviceNotification(helper.Handle, "53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        }

        /// <summary>
        /// 插入税盘触发方法
        /// </summary>
        public virtual void InertTaxdevice()
        {
          
        }
        /// <summary>
        /// The lock is static, so all WindowBase instances share it and their device callbacks run
        /// one at a time.
        /// </summary>
        private static object _lock = new object();
        void usbDetector_StateChanged(UsbChangedEventArgs e)
        {
                lock (_lock)
                {
                    if (e.DeviceType != SkpDeviceType.Device_Volume && e.Behavior == DeviceBehavior.Device_Arrive)
                    {
                        InertTaxdevice();
                    }
                    // Removal of any device other than a volume shows the message and then
                    // ends the process with exit code 0.
                    if (e.DeviceType != SkpDeviceType.Device_Volume && e.Behavior == DeviceBehavior.Device_Removed)
                    {
                        DialogHelper.ShowOK("检测到税控设备拔出,即将退出助手", "提示");
                        logger.Info("检测到税控设备拔出,关闭助手");
                        Environment.Exit(0);
                    }
                }
        }
    }
}
