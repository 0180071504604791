/*
 * Keeps an observable list of print log records in step with the database. The list reloads on the
 * RefreshLogs command or on any string message sent with the token "UpdatePrintLogs" through the
 * default Messenger. Both paths read every log from Db and replace the list on the UI dispatcher.
 * IsLoading is set only in the constructor.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.DB;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class PrintLogViewModel : ViewModelBase
    {
        private bool _IsLoading;

        public bool IsLoading
        {
            get { return _IsLoading; }
            set { _IsLoading = value; RaisePropertyChanged<string>("IsLoading"); }
        }
        public ObservableCollection<PrintLogModel> PrintLogList { get; set; } = new ObservableCollection<PrintLogModel>();
        public PrintLogViewModel()
        {
            this.IsLoading = false;
            // The message text is ignored; any message with this token triggers a reload.
            Messenger.Default.Register<string>(this, "UpdatePrintLogs", _ => RefreshPrintLogs());
        }


        #region ICommand Command
        public ICommand RefreshLogs
        {
            get
            {
                return new RelayCommand(() =>
                {
                    RefreshPrintLogs();
                });
            }
        }
        #endregion

        private void RefreshPrintLogs()
        {
            // The database read runs on the calling thread. Only the collection update is
            // marshalled, synchronously, to the dispatcher, where UI-bound collections must
            // change.
            var logs = Db.GetInstance().GetAllPrintLogs();
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                // Clearing before adding replaces the whole list instead of merging into it.
                this.PrintLogList.Clear();
                foreach (var log in logs)
                {
                    this.PrintLogList.Add(log);
                }
            }));
        }
    }
}
