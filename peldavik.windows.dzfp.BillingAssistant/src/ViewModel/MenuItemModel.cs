/*
 * A bindable menu node: each item carries its icon, header and target view, and it holds child
 * items to form a tree. Its command broadcasts a header over the default messenger, so a listener
 * registered under the NaviView token can switch views.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class MenuItemModel : ViewModelBase
    {
        public string MenuIcon { get; set; }
        public string MenuHeader { get; set; }
        public ContentControl TargetView { get; set; }
        public string TargetViewName { get; set; }
        /// <summary>
        /// Assigning this directly raises no change notification; only the Children setter does.
        /// </summary>
        public ObservableCollection<MenuItemModel> _Children { get; set; } = new ObservableCollection<MenuItemModel>();

        private bool _isExpanded;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                RaisePropertyChanged(() => IsExpanded);
            }
        }

        public ObservableCollection<MenuItemModel> Children
        {
            get
            {
                return _Children;
            }
            set
            {
                _Children = value;
                RaisePropertyChanged(() => Children);
            }
        }

        public ICommand OpenViewCommand
        {
            get
            {
                return new RelayCommand<MenuItemModel>((model) =>
                {
                    // Sends the header of the command parameter rather than this item's, so the
                    // parameter must be a non-null MenuItemModel.
                    Messenger.Default.Send(model.MenuHeader, "NaviView");
                });
            }
        }
    }
}
