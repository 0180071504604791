/*
 * Lets the user pick one company in a dialog. The given list fills the Tenants control with its
 * first entry preselected, and OK stores the selected CorpInfo in AppConfigHelper before closing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.Asset.Controls;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// 选择公司
    /// </summary>
    public partial class SelectCorp : UserControl
    {
        private List<CorpInfo> _corplist;
        public SelectCorp(List<CorpInfo> corplist)
        {
            InitializeComponent();
            this._corplist = corplist;
            Tenants.Source = new ObservableCollection<object>(corplist);
            // An empty list leaves nothing selected, so OK then only shows the prompt and keeps
            // the dialog open.
            if ((corplist != null) && (corplist.Count > 0))
            {
                Tenants.SelectedObj = corplist[0];
            }
            else
            {
                Tenants.SelectedObj = null;
            }
        }
        private void Tenants_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            if (Tenants.SelectedObj == null)
            {
                DialogHelper.ShowOK("请选择公司", "提示");
                return;
            }

            // If the selected object is not a CorpInfo, the as-cast yields null and that null is
            // stored.
            var sel = Tenants.SelectedObj as CorpInfo;
            AppConfigHelper.GetInstance().Corpinfo = sel;
            DialogHost.Close(this);
        }
    }
}
