/*
 * The main window, with custom chrome. It handles dragging, toggles size on a double-click and has
 * minimize, maximize and close buttons. Maximize is emulated: the window saves its bounds, then
 * resizes to SystemParameters.WorkArea, and the winSate field tracks this instead of WindowState.
 * An "ActiveHome" message from the Messenger brings the window to the front.
 */
using System;
using System.Windows;
using System.Windows.Input;
using peldavik.windows.dzfp.Common.Modules;
using peldavik.windows.dzfp.Monitor.monitor;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// HomeView.xaml 的交互逻辑
    /// </summary>
    public partial class HomeView : WindowBase
    {
        private UsbDetector usbDetector;
        private WinSate winSate;
        static object _lock = new object();
        public HomeView()
        {
            InitializeComponent();
            //接受赋码结果后 唤起强制ViewModel唤起此主窗口
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, "ActiveHome", _ =>
            {
                // Invoke runs Activate on the UI thread and waits for it to finish.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.Activate();
                }));
            });
        }
        private void SideMenuItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void WindowBase_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }

            // A double-click toggles the emulated maximize through the same path as the maximize
            // button.
            if (e.ClickCount == 2)
            {
                this.WindowStateChange();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Max_Click(object sender, RoutedEventArgs e)
        {
            this.WindowStateChange();
        }
        /// <summary>
        /// Holds the bounds saved just before the last maximize; restoring reads these bounds.
        /// </summary>
        Rect rcnormal;
        private void WindowStateChange()
        {
            // Example: a window at (100,50) sized 800x600 with a 1920x1040 work area moves to
            // (0,0) and becomes 1920x1040; the next toggle puts it back at (100,50), 800x600.
            if (this.winSate == WinSate.Normal)
            {
                this.rcnormal = new Rect(this.Left, this.Top, this.Width, this.Height);
                this.Left = 0;
                this.Top = 0;
                var rc = SystemParameters.WorkArea;
                this.Width = rc.Width;
                this.Height = rc.Height;
                this.winSate = WinSate.Max;
            }
            else
            {
                this.Left = this.rcnormal.Left;
                this.Top = this.rcnormal.Top;
                this.Width = this.rcnormal.Width;
                this.Height = this.rcnormal.Height;
                this.winSate = WinSate.Normal;
            }
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            // Minimizing uses the real WindowState, so it works apart from the winSate toggle.
            this.WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
