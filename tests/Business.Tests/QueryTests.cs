using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.TaxDevice;
using Platform;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 下张号码代码、多号段预览、预览推送切换；库存同步、盘点、余量预警设置；版式文件结果
    /// </summary>
    [Collection("Business")]
    public class QueryTests
    {
        private static JObject Last(string contextType)
        {
            return TestEnv.Returned(m => (string)m["Context"]["type"] == contextType).Last();
        }

        [Fact]
        public void NextCodeNumber_ReportsDeviceCurrent()
        {
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.PaperComon);

            TestEnv.Send("GetFPHMDM", new { nsrsbh = TestEnv.Nsrsbh, orgId = 1, fplx = "3" });

            var msg = Last(ContextEnum.GetCurFpInfo.ToString());
            Assert.Equal("0000", (string)msg["Data"]["Code"]);
            var param = JObject.Parse((string)msg["Data"]["Content"]);
            Assert.Equal(next.InvTypeCode, (string)param["fpdm"]);
            Assert.Equal(next.InvNum, (string)param["fphm"]);
        }

        [Fact]
        public void MultiRangePreview_ListsTheTypesVolumes()
        {
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.PaperComon);

            TestEnv.Send("GetFpHmDmV2", new { nsrsbh = TestEnv.Nsrsbh, orgId = 1, fplx = "3" });

            var msg = Last(ContextEnum.HmDmV2.ToString());
            Assert.Equal("0000", (string)msg["Data"]["Code"]);
            Assert.Equal("3", (string)msg["Data"]["InvoiceType"]);
            var segment = JArray.Parse((string)msg["Data"]["Content"]).Single();
            Assert.Equal(next.InvTypeCode, (string)segment["fpdm"]);
            Assert.Equal(next.InvNum, (string)segment["fphm"]);
            Assert.Equal("00001200", (string)segment["fphmEnd"]);
        }

        [Fact]
        public void PreviewPushSwitch_SetsTypeAndRestartsMonitor()
        {
            var restarted = 0;
            NoticeEventClass.RestartPreviewMonitor = () => restarted++;
            try
            {
                TestEnv.Send("UpdatePreviewMonitor", "segment-preview");
                Assert.Equal("PreviewHmdmResultV2Push", PreviewGlobalValue.previewType);
                TestEnv.Send("UpdatePreviewMonitor", "Y");
                Assert.Equal("PreviewHmdmResultPush", PreviewGlobalValue.previewType);
                Assert.Equal(2, restarted);
            }
            finally
            {
                NoticeEventClass.RestartPreviewMonitor = () => { };
            }
        }

        [Fact]
        public void StockSync_AndInventory_PostDeviceStockToPlatform()
        {
            var stock = AbstractTaxDevice.GetTaxDevice().GetFpStock();

            TestEnv.Send("FPStock", new { sksbtblx = "1" });

            var synced = TestEnv.Platform.Stocks[System.Tuple.Create(TestEnv.Nsrsbh, TestEnv.EquipmentCode)];
            Assert.Equal(stock.Count, ((JArray)synced["items"]).Count);
            Assert.Equal("1", (string)synced["sksbtblx"]);

            TestEnv.Send("FPInventory", new { inventoryId = "INV-001", pdr = "李四", nsrsbh = TestEnv.Nsrsbh, taxMechCode = TestEnv.EquipmentCode });

            var inventory = JObject.Parse(TestEnv.Platform.ReceivedOn(PlatformServer.InventoryPath).Last().Body);
            Assert.Equal("0000", (string)inventory["code"]);
            Assert.Equal("INV-001", (string)inventory["datas"]["inventoryId"]);
            Assert.Equal(stock.Count, ((JArray)inventory["datas"]["items"]).Count);
        }

        [Fact]
        public void LowStockWarning_SavedWarnedAndDisabled()
        {
            string popup = null;
            NoticeEventClass.ShowPopMsg = (msg, title) => popup = msg;
            try
            {
                var warn = new JObject
                {
                    ["enabled"] = "Y",
                    ["taxMech"] = new JObject { ["nsrsbh"] = TestEnv.Nsrsbh, ["taxMechCode"] = TestEnv.EquipmentCode, ["invoiceType"] = 3, ["remainLimit"] = 100000 }
                };

                TestEnv.Send("RemainLimitRiskWarn", warn.ToString());

                Assert.Contains(AppConfigHelper.GetInstance().RemainLimitWarn, w => w.taxmechItemes.remainLimit == 100000);
                Assert.Contains("100000", File.ReadAllText(Path.Combine(ConfigFileHelper.Folder, "RemainLimitWarn.json")));
                Assert.Contains(Db.GetInstance().GetFPRemainWarningItem(TestEnv.Nsrsbh, new List<string> { TestEnv.EquipmentCode }), w => w.WarningNumber == 100000);
                Assert.NotNull(popup);

                warn["enabled"] = "N";
                TestEnv.Send("RemainLimitRiskWarn", warn.ToString());

                Assert.DoesNotContain(AppConfigHelper.GetInstance().RemainLimitWarn, w => w.taxmechItemes.taxMechCode == TestEnv.EquipmentCode);
            }
            finally
            {
                NoticeEventClass.ShowPopMsg = (msg, title) => { };
            }
        }

        [Fact]
        public void LayoutFileResult_UpdatesHistory()
        {
            var his = TestEnv.Issue("0", 1);

            TestEnv.Send("ReturnMessage", new { fpqqlsh = his.Fpqqlsh, status = "Success" });
            Assert.Equal(InvoiceHisEnum.Success.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh).Status);

            TestEnv.Send("ReturnMessage", new { fpqqlsh = his.Fpqqlsh, status = "Fail", errorMsg = "版式文件生成失败" });
            var failed = Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh);
            Assert.Equal(InvoiceHisEnum.Fail.ToString(), failed.Status);
        }
    }
}
