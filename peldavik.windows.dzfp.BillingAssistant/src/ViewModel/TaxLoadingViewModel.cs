/*
 * Acts as a timed splash. Construction starts a background task that waits three seconds, then on
 * the UI thread creates HomeView, sends the "ToHome" message, and shows HomeView modally.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System.Threading;
using System.Windows;
using TaskEx = System.Threading.Tasks.Task;
using peldavik.windows.dzfp.BillingAssistant.Views;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class TaxLoadingViewModel: ViewModelBase
    {
        public TaxLoadingViewModel()
        {
            TaskEx.Factory.StartNew(()=> {
                Thread.Sleep(3000);
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    var m = new HomeView();
                    Messenger.Default.Send<string>("ToHome", "ToHome");
                    // ShowDialog blocks this dispatcher callback until HomeView closes.
                    m.ShowDialog();
                }));
            });
        }
    }
}
