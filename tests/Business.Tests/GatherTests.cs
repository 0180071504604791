/*
 * Seeds three tax-software invoices, two dated May 2024 and one dated 1 June, then sends a gather
 * request for a May date and checks that only the May numbers are uploaded under the gather
 * serial. It then changes the first device code of the first billing station so that a second
 * gather fails, and checks that the failure report carries that gather's serial.
 */
using System;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using Platform;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 采集一个月已开发票并上传；采集失败报告 GatherFail
    /// </summary>
    [Collection("Business")]
    public class GatherTests
    {
        [Fact]
        public void GatherMonth_UploadsTaxSoftwareInvoices_FailureReported()
        {
            TaxSoftwareDb.Add(TestEnv.NewSerial(), "032002000333", "00000301", new DateTime(2024, 5, 3, 10, 0, 0));
            TaxSoftwareDb.Add(TestEnv.NewSerial(), "032002000333", "00000302", new DateTime(2024, 5, 20, 10, 0, 0));
            // The 1 June invoice lies outside May, so it must be absent from the upload.
            TaxSoftwareDb.Add(TestEnv.NewSerial(), "032002000333", "00000303", new DateTime(2024, 6, 1, 10, 0, 0));
            TestEnv.Platform.GatherSerials.Add("serial-biz");

            // 采集日期带时刻，采集的仍是整月
            TestEnv.Send("GatherEinvoice", new { gatherSerial = "serial-biz", gatherDate = "2024-05-10 14:00:00" });

            // Batches are matched by gather serial and their datas flattened and sorted by number,
            // so the check does not depend on how the upload is split or ordered.
            var uploaded = TestEnv.Platform.EinvoiceBatches.Where(b => (string)b["gatherSerial"] == "serial-biz")
                .SelectMany(b => b["datas"]).Select(d => (string)d["fpHm"]).OrderBy(h => h).ToList();
            Assert.Equal(new[] { "00000301", "00000302" }, uploaded);

            // 开票点下没有该税控设备：采集失败
            var station = AppConfigHelper.GetInstance().Billingstations[0];
            // This edits the shared station config in place. The finally block puts the test code
            // back so later tests in the collection still find their device.
            station.Taxmeches[0].Mechcode = "other";
            try
            {
                TestEnv.Send("GatherEinvoice", new { gatherSerial = "serial-fail", gatherDate = "2024-05-10" });
            }
            finally
            {
                station.Taxmeches[0].Mechcode = TestEnv.EquipmentCode;
            }
            // Last() takes the most recent request to the gather-fail path, which belongs to this
            // second gather.
            Assert.Equal("serial-fail", TestEnv.Platform.ReceivedOn(PlatformServer.GatherFailPath).Last().Query["gatherSerial"]);
        }
    }
}
