/*
 * Checks the blank-invoice stock flow against device files and settings written under a fresh temp
 * folder, with a local PlatformServer receiving the sync calls. StockEnv is a class fixture, so
 * one instance and one set of files serve every test in FPStockTests. The test class constructor
 * reloads stock from the device before each test because xUnit builds a new test-class instance
 * per test. The main test reads one volume, deducts an issued invoice, records a remain warning
 * twice and syncs to the platform, checking each step's effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Platform;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using Xunit;

// 配置、设备和本地数据库都是进程共享的，测试依次执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peldavik.windows.dzfp.FPStock.Tests
{
    /// <summary>
    /// 临时目录下的配置与本地数据库、航信金税盘替身（普票一卷 50 张）和平台替身
    /// </summary>
    public sealed class StockEnv : IDisposable
    {
        /// <summary>
        /// Shared with the tests so that device files, settings and assertions all use the same tax
        /// number and machine number.
        /// </summary>
        public const string Nsrsbh = "91320100FS0000001E";
        public const string Jqbh = "499000000007";
        public const string CaPassword = "12345678";

        /// <summary>
        /// The Guid in "N" format adds 32 hex digits with no hyphens, so each fixture gets its own
        /// folder, which Dispose deletes as a whole.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fpstock-tests-" + Guid.NewGuid().ToString("N"));
        public PlatformServer Platform { get; } = new PlatformServer();

        public StockEnv()
        {
            // Points the device layer at the temp device folder; Dispose clears the variable
            // again.
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", Path.Combine(folder, "device"));
            // The stock.PT entry is where the test's only volume comes from: the test expects code
            // 3200201130 with 50 remaining.
            Write("device/YYTC.ini", "nsrsbh=" + Nsrsbh, "jqbh=" + Jqbh, "skpbh=661234567898", "certPassword=" + CaPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "stock.PT=3200201130,1001,50,20240105");
            // The device and soft folders carry the same tax and machine numbers; the soft folder
            // is the one set as SoftFolder below.
            Write("device/HX/HX.ini", "TaxCode=" + Nsrsbh, "MachineNumber=" + Jqbh);
            Write("soft/HX/HX.ini", "TaxCode=" + Nsrsbh, "MachineNumber=" + Jqbh);
            // Set before the helper saves settings so that the configuration written here stays
            // under the temp folder.
            ConfigFileHelper.Folder = Path.Combine(folder, "Config");
            // The platform must be started before its BaseUrl is read for the port.
            Platform.Start();
            var helper = AppConfigHelper.GetInstance();
            var settings = Settings.Default();
            settings.IpAddress = "127.0.0.1";
            settings.Port = new Uri(Platform.BaseUrl).Port.ToString();
            helper.SaveSettings(settings);
            // BillstationCode KPD01 matches the single billing station registered below with the
            // same tax and machine numbers.
            helper.Setting = new InvoiceSetting { Nsrsbh = Nsrsbh, EquipmentCode = Jqbh, SoftFolder = Path.Combine(folder, "soft", "HX"), BillstationCode = "KPD01" };
            helper.TaxcardPwd = new TaxcardPWDSetting { CaPassword = CaPassword, TaxPWD = "" };
            helper.Billingstations = new List<Billingstation>
            {
                new Billingstation { Stationcode = "KPD01", Nsrsbh = Nsrsbh, Taxmeches = new List<Taxmech> { new Taxmech { Mechcode = Jqbh } } }
            };
            // NetConfig.txt is read from the test output's Config folder; if it is missing,
            // ReadAllText throws and the fixture, and so every test, fails.
            helper.NetAddr = JsonConvert.DeserializeObject<Dictionary<string, NetAddrItem>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "NetConfig.txt")));
        }

        /// <summary>
        /// Creates any missing parent folders and overwrites an existing file with the given lines.
        /// </summary>
        private void Write(string file, params string[] lines)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Stops the platform, clears the device home variable and removes the temp folder
        /// recursively.
        /// </summary>
        public void Dispose()
        {
            Platform.Dispose();
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// 空白票：读设备库存、开票后扣减、余量不足预警、同步到平台
    /// </summary>
    public class FPStockTests : IClassFixture<StockEnv>
    {
        private readonly StockEnv env;

        public FPStockTests(StockEnv env)
        {
            this.env = env;
            // Reloads in-memory stock from the device for each test; local database rows written
            // by earlier tests remain, because the fixture is shared.
            FPStock.UpdateFPStockDatas();
        }

        /// <summary>
        /// Builds an enabled warning for this tax number and machine, where remainLimit is the
        /// count at or below which a warning is expected.
        /// </summary>
        private static RemainLimitWarnInfo Warn(int remainLimit)
        {
            // 3：增值税普通发票
            return new RemainLimitWarnInfo { enabled = "Y", taxmechItemes = new RemainLimitWarnInfoItem { nsrsbh = StockEnv.Nsrsbh, taxMechCode = StockEnv.Jqbh, invoiceType = 3, remainLimit = remainLimit } };
        }

        [Fact]
        public void StockIsReadLoweredWarnedAndSynced()
        {
            // Single throws unless exactly one volume has this code.
            var volume = FPStock.RemainFPItems.Single(v => v.FPDM == "3200201130");
            Assert.Equal(50, volume.RemainNums);

            // 开出一张：按发票代码和号码扣减
            FPStock.FPStockItemsUpdate("3200201130", "00001001");
            // The same volume object is decremented in place, from 50 to 49.
            Assert.Equal(49, volume.RemainNums);

            var popups = new List<string>();
            // Popups are captured into a local list and reset to a no-op in finally, so later code
            // never writes into this list.
            NoticeEventClass.ShowPopMsg = (msg, title) => popups.Add(msg);
            try
            {
                // With a limit of 60 and 49 remaining, the warning applies; inserting it twice
                // must still leave one stored warning and one popup.
                FPStock.FPWarningIntemsInsert(Warn(60), true);
                FPStock.FPWarningIntemsInsert(Warn(60), true);
            }
            finally
            {
                NoticeEventClass.ShowPopMsg = (msg, title) => { };
            }
            // Reads the stored warning back from the local database for this tax number and
            // machine.
            var warning = Assert.Single(Db.GetInstance().GetFPRemainWarningItem(StockEnv.Nsrsbh, new List<string> { StockEnv.Jqbh }));
            Assert.Equal(49, warning.FPNumber);
            Assert.Equal(60, warning.WarningNumber);
            Assert.Single(popups);

            // The second argument reaches the platform as sksbtblx, as asserted below.
            FPStock.GetFPStock(new Context { Nsrsbh = StockEnv.Nsrsbh, Corpid = "corp-1" }, "1");

            // The platform keys received stock by the (tax number, machine number) pair.
            var synced = env.Platform.Stocks[Tuple.Create(StockEnv.Nsrsbh, StockEnv.Jqbh)];
            Assert.Equal("1", (string)synced["sksbtblx"]);
            var item = Assert.Single(synced["items"]);
            Assert.Equal("3200201130", (string)item["typeCode"]);
            Assert.Equal(50, (int)item["remain"]);
        }

        [Fact]
        public void OtherTaxNumberSyncsNoStock()
        {
            // A tax number with no configured device: the sync is still sent, but carries no
            // stock.
            FPStock.GetFPStock(new Context { Nsrsbh = "91110000OTHER00001", Corpid = "corp-1" }, "2");

            // Takes the body of the last request received on the blank-stock sync path.
            var body = env.Platform.ReceivedOn(PlatformServer.SyncBlankPath).Select(r => Newtonsoft.Json.Linq.JObject.Parse(r.Body)).Last();
            Assert.Equal("9999", (string)body["code"]);
            Assert.Empty(body["datas"]["items"]);
            Assert.False(env.Platform.Stocks.ContainsKey(Tuple.Create("91110000OTHER00001", StockEnv.Jqbh)));
        }
    }
}
