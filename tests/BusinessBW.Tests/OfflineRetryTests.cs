using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.TaxDevice;
using RabbitMQ.Client;
using Xunit;

namespace BusinessBW.Tests
{
    /// <summary>
    /// 开票（百望税控盘，进程内只有一台设备，故单独成项目）：税控盘以离线限额（d121）拒开时，
    /// 申请转为等待离线发票上传，上传后重新开具
    /// </summary>
    public sealed class OfflineRetryTests : IDisposable
    {
        private const string Nsrsbh = "91320100MA1TEST88Z";
        private const string EquipmentCode = "661000000001";
        private const string Skpkl = "88888888";
        private const string CertPassword = "12345678";
        private readonly string root = Path.Combine(Path.GetTempPath(), "businessbw-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string queue = "businessbw-tests-" + Guid.NewGuid().ToString("N");
        private readonly string cwd = Environment.CurrentDirectory;
        /// <summary>程序按“我的文档”+反斜杠路径归档请求的目录（Linux 上是一个目录名），测试前不存在则结束时删除</summary>
        private readonly string archive = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\YYEinvoiceClientV2\\invoice";
        private readonly bool archiveCreated;
        private string lsh;

        public OfflineRetryTests()
        {
            archiveCreated = !Directory.Exists(archive);
            var soft = Path.Combine(root, "BW");
            Directory.CreateDirectory(soft);
            File.WriteAllLines(Path.Combine(soft, "BW.ini"), new[] { "Nsrsbh=" + Nsrsbh, "Skpbh=" + EquipmentCode, "Skpkl=" + Skpkl });
            // 税控盘状态库：离线开票限定金额 200 元
            var db = Path.Combine(root, "skpc.db");
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                new SQLiteCommand("create table device(k primary key, v);insert into device values('nsrsbh','" + Nsrsbh + "'),('skpbh','" + EquipmentCode
                    + "'),('lxzsljje','200.00')", conn).ExecuteNonQuery();
            }
            Environment.SetEnvironmentVariable("SKPC_DB", db);
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", root);
            // 税控盘接口把 sq.txt 写在工作目录
            Environment.CurrentDirectory = root;
            ConfigFileHelper.Folder = Path.Combine(root, "config");
            Directory.CreateDirectory(ConfigFileHelper.Folder);

            var config = AppConfigHelper.GetInstance();
            config.Setting.SoftFolder = soft;
            config.Setting.Nsrsbh = Nsrsbh;
            config.Setting.EquipmentCode = EquipmentCode;
            config.Setting.BillstationCode = "station-1";
            // 上传通道（NisecSslNet 代替品）指向本机
            config.Setting.BWServerIP = "127.0.0.1";
            config.Setting.BWServerPort = "443";
            config.Corpid = "corp-001";
            config.Billingstations = new List<Billingstation>
            {
                new Billingstation { Stationcode = "station-1", Taxmeches = new List<Taxmech> { new Taxmech { Mechcode = EquipmentCode, Nsrsbh = Nsrsbh, Invoicetype = 1 } } }
            };
            config.RemainLimitWarn = new List<RemainLimitWarnInfo>();
            config.MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=" + queue + "&returnQueue=" + queue + "-out";
            // 从授权检查（设备 Init）通过之后开始：Init 通过时记下的税号
            typeof(EVNOLIO.YYTaxDevice).Assembly.GetType("EVNOLIO.SKPXXCX").GetField("_nsrsbh", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Nsrsbh);
            config.TaxcardPwd = new TaxcardPWDSetting { CaPassword = CertPassword, TaxPWD = Skpkl };
            ServiceDataContext.TaxDevice = AbstractTaxDevice.GetTaxDevice();
        }

        [Fact]
        public void OfflineAmountExceeded_WaitsForUpload_ThenIssues()
        {
            var device = ServiceDataContext.TaxDevice;
            Assert.IsType<BWTaxCard>(device);
            device.StopUpload();
            // 一张未上传的发票（价税合计 113）占用离线额度
            var offline = device.OpenInvoice(Request("LSH-OFFLINE"), FPLX.DZZP);
            lsh = "LSH" + Guid.NewGuid().ToString("N").Substring(0, 20);
            var context = new Context { Id = Guid.NewGuid().ToString(), Type = "NewInvoice", Corpid = "corp-001", Nsrsbh = Nsrsbh, EquipmentCode = EquipmentCode };
            var message = new Dictionary<string, object>
            {
                { "context", JsonConvert.SerializeObject(context) },
                { "data", JsonConvert.SerializeObject(new { fpqqlsh = lsh, fpjz = "0", fplx = 1, data = Request(lsh) }) }
            };

            var issuing = Task.Run(() => new ReceiveMsgFactory().Consumer_Received(message));

            Assert.True(WaitFor(() => Db.GetInstance().GetInvoiceApplyByFpqqlsh(lsh)?.Status == InvoiceApplyEnum.等待离线发票上传.ToString()));
            Assert.Null(Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh));
            device.StartUpload();
            Assert.True(issuing.Wait(60000));
            var his = Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh);
            Assert.Equal(offline.FPDM, his.Fpdm);
            Assert.Equal(long.Parse(offline.FPHM) + 1, long.Parse(his.Fphm));
        }

        /// <summary>
        /// 电子发票请求 business/REQUEST_COMMON_FPKJ：金额 100、税额 13
        /// </summary>
        private static string Request(string lsh)
        {
            return "<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><FPQQLSH>" + lsh + "</FPQQLSH><KPLX>0</KPLX><YFP_DM></YFP_DM><YFP_HM></YFP_HM>"
                + "<BMB_BBH>33.0</BMB_BBH><HSBZ>0</HSBZ><XSF_NSRSBH>" + Nsrsbh + "</XSF_NSRSBH><XSF_MC></XSF_MC><XSF_DZDH></XSF_DZDH><XSF_YHZH></XSF_YHZH>"
                + "<GMF_NSRSBH>91110000000000001A</GMF_NSRSBH><GMF_MC>购方公司</GMF_MC><GMF_DZDH></GMF_DZDH><GMF_YHZH></GMF_YHZH><KPR>张三</KPR><SKR></SKR>"
                + "<FHR></FHR><BZ></BZ><HJJE>100.00</HJJE><HJSE>13.00</HJSE><JSHJ>113.00</JSHJ></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX>"
                + "<FPHXZ>0</FPHXZ><SPBM>1060201070000000000</SPBM><ZXBM></ZXBM><YHZCBS>0</YHZCBS><ZZSTSGL></ZZSTSGL><LSLBS></LSLBS><XMMC>办公用品</XMMC>"
                + "<GGXH></GGXH><DW>箱</DW><XMDJ>100.00</XMDJ><XMSL>1</XMSL><XMJE>100.00</XMJE><SL>0.13</SL><SE>13.00</SE></COMMON_FPKJ_XMXX>"
                + "</COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < end)
                System.Threading.Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            ServiceDataContext.TaxDevice.StopUpload();
            try
            {
                using (var connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@127.0.0.1:5672/") }.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    channel.QueueDelete(queue);
                    channel.QueueDelete(queue + "-out");
                }
            }
            catch (Exception)
            {
            }
            Environment.CurrentDirectory = cwd;
            foreach (var file in Directory.Exists(archive) && lsh != null ? Directory.GetFiles(archive, "*" + lsh + "*") : new string[0])
                File.Delete(file);
            if (archiveCreated && Directory.Exists(archive) && Directory.GetFileSystemEntries(archive).Length == 0)
                Directory.Delete(archive);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
