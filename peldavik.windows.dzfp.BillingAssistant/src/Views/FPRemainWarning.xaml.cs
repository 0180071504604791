/*
 * Builds the list of remaining-invoice warnings for the configured taxpayer and shows it in a
 * grid. When bZDYT is set, the constructor collects the Mechcode of every Taxmech in the chosen
 * billing station; otherwise it uses the single EquipmentCode. It then calls DeleteFPWarningItem
 * and, after that, queries GetFPRemainWarningItem with the taxpayer number and those codes.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// FPRemainWarning.xaml 的交互逻辑
    /// </summary>
    public partial class FPRemainWarning : MetroWindow
    {
        public FPRemainWarning()
        {
            InitializeComponent();
            List<string> Jqbhs = new List<string>();
            if (AppConfigHelper.GetInstance().Setting.bZDYT)
            {
                var bss = AppConfigHelper.GetInstance().Billingstations;
                // With no station list, the method returns before the delete and the query run, so
                // the grid stays empty.
                if (bss == null)
                    return;
                var currentSetting = AppConfigHelper.GetInstance().Setting;

                var bs = new Billingstation();

                // Falls back to the first station when the setting is null or its code matches
                // none; an empty list leaves the grid without data.
                if (currentSetting != null)
                    bs = bss.FirstOrDefault(p => p.Stationcode == currentSetting.BillstationCode);

                if (bs == null)
                    bs = bss.FirstOrDefault();
                if (bs == null)
                    return;
                foreach (Taxmech tax in bs.Taxmeches)
                {
                    Jqbhs.Add(tax.Mechcode);
                }
            }
            else
                Jqbhs.Add(AppConfigHelper.GetInstance().Setting.EquipmentCode);
            // The delete runs before the query on every path that gets this far.
            Db.GetInstance().DeleteFPWarningItem();

           var  fpWarnDatas = Db.GetInstance().GetFPRemainWarningItem(AppConfigHelper.GetInstance().Setting.Nsrsbh, Jqbhs);
            if (fpWarnDatas != null)
            {
                // An empty result leaves ItemsSource unset rather than binding an empty list.
                if (fpWarnDatas.Count() > 0)
                {
                    List<FPRemainWarningItem> fpRemainList = fpWarnDatas.ToList<FPRemainWarningItem>();
                    this.FPRemainWarnGrid.ItemsSource = fpRemainList;
                }
            }
        }
    }
}
