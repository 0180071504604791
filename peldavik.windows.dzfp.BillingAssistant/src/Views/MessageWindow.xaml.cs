/*
 * Shows a message in a window and, once its content has rendered, can run a caller-supplied
 * ThreadStart on a new thread.
 */
using MahApps.Metro.Controls;
using System;
using System.Threading;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : MetroWindow
    {
        /// <summary>
        /// Read only in ContentRendered, so it must be set before the window renders.
        /// </summary>
        public ThreadStart ThreadStart { get; set; }
        /// <summary>
        /// 提示框
        /// </summary>
        /// <param name="message"></param>
        public MessageWindow(string message)
        {
            InitializeComponent();
            Mesageshow.Content = message;
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            if (ThreadStart != null)
            {
                Thread thread = new Thread(ThreadStart);
                // As a background thread, it does not keep the process alive once the foreground
                // threads end.
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
