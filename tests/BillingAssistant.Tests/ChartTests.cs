using System;
using System.Data.SQLite;
using System.Linq;
using Business.Tests;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 首页统计：本地数据库的开票历史按类型与日期汇总
    /// </summary>
    [Collection("Business")]
    public class ChartTests
    {
        public ChartTests()
        {
            TestEnv.Init();
            ViewModelLocator.InitlizeBaseDevice();
            // 统计只算本测试写入的历史：清掉其他测试开出的发票
            using (var connection = new SQLiteConnection("Data Source=" + ConfigFileHelper.ConfigFolder() + "/clientdb.dll"))
            using (var command = new SQLiteCommand("delete from Invoice_His; delete from Invoice_Apply", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static void His(string fpqqlsh, string fplx, string ts)
        {
            Db.GetInstance().MoveApplyToHis(new InvoiceApply { Fpqqlsh = fpqqlsh },
                new InvoiceHis { Fpqqlsh = fpqqlsh, Fplx = fplx, Status = "Succeed", Ts = ts });
        }

        [Fact]
        public void HistoryIsSummedByTypeAndDay()
        {
            His("CH-1", "1", "2024-01-05 09:00:00");
            His("CH-2", "1", "2024-01-05 10:00:00");
            His("CH-3", "3", "2024-01-06 11:00:00");
            His("CH-4", "4", "2024-01-06 12:00:00");

            var vm = new ChartViewModel();

            Assert.True(TestEnv.WaitFor(() => vm.TotalInvoice.Count == 2 && !vm.IsLoading));
            Assert.Equal(new[] { 2 }, vm.DzInvoiceCount);
            Assert.Equal(new[] { 1 }, vm.PtInvoiceCount);
            Assert.Equal(new[] { 1 }, vm.ZpInvoiceCount);
            Assert.Equal(50, vm.DZPercent);
            Assert.Equal(25, vm.PTPercent);
            Assert.Equal(25, vm.ZPPercent);
            Assert.Equal(100, vm.SuccessPercent);
            var byDay = vm.TotalInvoice.ToDictionary(p => DateTime.FromOADate(p.X).ToString("yyyy-MM-dd"), p => p.Y);
            Assert.Equal(2, byDay["2024-01-05"]);
            Assert.Equal(2, byDay["2024-01-06"]);
            Assert.Equal("2024-01-05", vm.Formatter(new DateTime(2024, 1, 5).ToOADate()));
        }
    }
}
