/*
 * A window that closes itself when a "ToHome" string message is sent through the MVVM Light
 * Messenger. Its button closes the window and then ends the whole process with exit code 0.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
   public partial class FlowChartView :WindowBase
    {
        public FlowChartView()
        {
            this.InitializeComponent();
            //接受ViewModel 新建成功后广播的ToHome 消息
            Messenger.Default.Register<string>(this, "ToHome", info =>
            {
                // BeginInvoke queues Close on the UI thread, so the message may be sent from any
                // thread.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }));
            });
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Exit ends the process even if other windows are still open.
            System.Environment.Exit(0);
            
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
        }
    }
}
