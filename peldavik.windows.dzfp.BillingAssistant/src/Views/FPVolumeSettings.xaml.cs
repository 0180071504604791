/*
 * Loads invoice volume records for a taxpayer and lets the user pick one in a modal grid. The
 * constructor fetches the records through FPStock.GetFPDatas and sorts them by Fplx into a
 * roll-ticket list and an ordinary-invoice list; records of any other type are dropped. SwitchShow
 * is called after construction. It binds the list that matches "普票" or "卷票", shows the window
 * modally, and returns the grid's selection once the window closes.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using peldavik.windows.dzfp.Asset.Controls;
using peldavik.windows.dzfp.Contract.Models;
using NLog;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// FPVolumeSettings.xaml 的交互逻辑
    /// </summary>
    public partial class FPVolumeSettings : MetroWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Both lists are static, so they are shared by every instance, and each new constructor
        /// replaces them.
        /// </summary>
        private static List<FPVolumeInfo> jpList;

        private static List<FPVolumeInfo> ptList;

        public FPVolumeSettings(string nsrsbhText)
        {
            InitializeComponent();
            jpList = new List<FPVolumeInfo>();
            ptList = new List<FPVolumeInfo>();
            List<FPVolumeInfo> fpvList = new List<FPVolumeInfo>();

            try
            {

                // When GetFPDatas returns false, both lists stay empty, and SwitchShow then
                // reports that no volume information was found.
                if (FPStock.FPStock.GetFPDatas(nsrsbhText, out fpvList))
                {
                    for (int i = 0; i < fpvList.Count(); i++)
                    {
                        if (fpvList[i].Fplx.Equals("增值税普通发票(卷票)"))
                        {
                            jpList.Add(fpvList[i]);
                        }
                        else if (fpvList[i].Fplx.Equals("增值税普通发票"))
                        {
                            ptList.Add(fpvList[i]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After an error the lists stay empty as well; the message only reports the
                // exception text.
                DialogHelper.ShowOK("获取发票卷信息发生错误：" + e.Message, "提示");
            }

        }

        /// 设置选中的发票卷信息
        public FPVolumeInfo SwitchShow(string fplx, Window owner)
        {
            // This default empty object is what the caller gets back for an empty list or for any
            // fplx other than the two handled values.
            FPVolumeInfo fpVolumeInfo = new FPVolumeInfo();
            if (fplx == "普票")
            {
                if (ptList.Count() == 0)
                {
                    DialogHelper.ShowOK("没有获取到发票卷信息", "提示");
                    this.Close();
                    return fpVolumeInfo;
                }
                else
                    this.Title = "设置普票发票卷";
                this.FPVolumeGrid.ItemsSource = ptList;
                // The first row is preselected, so closing with the confirm button without
                // clicking a row returns the first volume.
                this.FPVolumeGrid.SelectedIndex = 0;
                this.Owner = owner;
                this.ShowDialog();
                // ShowDialog blocks until the window closes, so this reads the final selection.
                fpVolumeInfo = (FPVolumeInfo)this.FPVolumeGrid.SelectedItem;
            }
            else if (fplx == "卷票")
            {
                if (jpList.Count() == 0)
                {
                    DialogHelper.ShowOK("没有获取到发票卷信息", "提示");
                    this.Close();
                    return fpVolumeInfo;
                }
                else
                    this.Title = "设置卷票发票卷";
                this.FPVolumeGrid.ItemsSource = jpList;
                this.FPVolumeGrid.SelectedIndex = 0;
                this.Owner = owner;
                this.ShowDialog();
                fpVolumeInfo = (FPVolumeInfo)this.FPVolumeGrid.SelectedItem;
            }
            return fpVolumeInfo;
        }

        /// <summary>
        /// Confirm only closes the window; SwitchShow reads the selection after ShowDialog returns.
        /// </summary>
        private void OnConfirm_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
