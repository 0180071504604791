using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;
using Platform;
using RabbitMQ.Client;
using Xunit;

// 配置、数据库、税控设备与消息队列都是进程内单例，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Business.Tests
{
    /// <summary>
    /// 测试共用的环境：临时配置目录（本地数据库在其中）、航信金税盘替身（TAXDEVICE_HOME）、平台替身、
    /// 本次测试独有的指令队列与回传队列（test.sh 启动的 RabbitMQ）
    /// </summary>
    internal static class TestEnv
    {
        public const string Nsrsbh = "91320100TD0000001A";
        public const string CertPassword = "12345678";
        public const string EquipmentCode = "661234567890";
        public const string Corpid = "corp-001";

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "business-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string DeviceHome = Path.Combine(Root, "device");
        public static readonly string SoftFolder = Path.Combine(DeviceHome, "HX");
        public static readonly string Queue = "business-tests-in-" + Guid.NewGuid().ToString("N");
        public static readonly string ReturnQueue = "business-tests-out-" + Guid.NewGuid().ToString("N");
        public static readonly PlatformServer Platform = new PlatformServer();

        /// <summary>
        /// 程序按“我的文档”+反斜杠路径写的目录，在 Linux 上是家目录旁的一个目录名；测试前不存在的在结束时删除
        /// </summary>
        private static readonly string[] PersonalPaths =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\YYEinvoiceClientV2\\invoice",
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\invoice"
        };

        private static readonly List<string> created;
        private static readonly IConnection connection;
        private static readonly IModel channel;
        private static readonly List<BasicGetResult> returned = new List<BasicGetResult>();

        /// <summary>
        /// 程序的接收入口（MQ 与输出通道共用一个）
        /// </summary>
        public static readonly ReceiveMsgFactory Receiver = new ReceiveMsgFactory();

        static TestEnv()
        {
            created = PersonalPaths.Where(p => !Directory.Exists(p)).ToList();
            Directory.CreateDirectory(SoftFolder);
            File.WriteAllLines(Path.Combine(SoftFolder, "HX.ini"), new[] { "TaxCode=" + Nsrsbh, "MachineNumber=0" });
            File.WriteAllLines(Path.Combine(DeviceHome, "YYTC.ini"), new[]
            {
                "nsrsbh=" + Nsrsbh, "jqbh=499000000001", "skpbh=" + EquipmentCode, "certPassword=" + CertPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "offlineHours=72", "offlineLimit=1000000", "invLimit=99999.99",
                "stock.PT=3200201130,1001,200,20240105", "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,200,20240105",
                "stock.JDC=132001920010,5001,20,20240105"
            });
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", DeviceHome);
            ConfigFileHelper.Folder = Path.Combine(Root, "config");
            Directory.CreateDirectory(ConfigFileHelper.Folder);
            Platform.Start();
            var uri = new Uri(Platform.BaseUrl);
            ConfigFileHelper.SaveConfig("Settings.json", new { IpAddress = uri.Host, Port = uri.Port.ToString() });

            var config = AppConfigHelper.GetInstance();
            config.Setting.SoftFolder = SoftFolder;
            config.Setting.Nsrsbh = Nsrsbh;
            config.Setting.EquipmentCode = EquipmentCode;
            config.Setting.BillstationCode = "station-1";
            config.Corpid = Corpid;
            config.Billingstations = new List<Billingstation>
            {
                new Billingstation { Stationcode = "station-1", Taxmeches = new List<Taxmech> { new Taxmech { Mechcode = EquipmentCode, Nsrsbh = Nsrsbh, Invoicetype = 1 } } }
            };
            // 随程序发布的接口地址表
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "NetConfig.txt"), Path.Combine(ConfigFileHelper.Folder, "NetConfig.txt"));
            config.NetAddr = NetConfigHelper.GetMapFile("NetConfig.txt");
            config.RemainLimitWarn = new List<RemainLimitWarnInfo>();
            config.MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=" + Queue + "&returnQueue=" + ReturnQueue;
            config.TaxcardPwd = new TaxcardPWDSetting { CaPassword = CertPassword };
            // 程序启动时（InitlizeBaseDevice）把识别出的设备交给业务层
            ServiceDataContext.TaxDevice = AbstractTaxDevice.GetTaxDevice();

            connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@127.0.0.1:5672/") }.CreateConnection();
            channel = connection.CreateModel();
            channel.QueueDeclare(Queue, true, false, false, null);
            channel.QueueDeclare(ReturnQueue, true, false, false, null);
        }

        /// <summary>
        /// 全部测试结束后：删除队列、停止平台替身、删除临时目录和测试中新建的“我的文档”目录
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                channel.QueueDelete(Queue);
                channel.QueueDelete(ReturnQueue);
                connection.Close();
            }
            catch (Exception)
            {
            }
            Platform.Dispose();
            foreach (var folder in created.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static void Init()
        {
        }

        /// <summary>
        /// 平台下发的一条指令，如同 MQ/输出通道交给接收入口的 {"context":..., "data":...}
        /// </summary>
        public static Dictionary<string, object> Message(string type, object data)
        {
            var context = new Context { Id = Guid.NewGuid().ToString(), Type = type, Corpid = Corpid, Nsrsbh = Nsrsbh, EquipmentCode = EquipmentCode };
            return new Dictionary<string, object>
            {
                { "context", JsonConvert.SerializeObject(context) },
                { "data", data as string ?? JsonConvert.SerializeObject(data) }
            };
        }

        public static void Send(string type, object data)
        {
            Receiver.Consumer_Received(Message(type, data));
        }

        /// <summary>
        /// 平台放入指令队列的消息
        /// </summary>
        public static void Publish(string type, object data)
        {
            var message = Message(type, data);
            var body = "{\"context\":" + message["context"] + ",\"data\":" + JsonConvert.SerializeObject(message["data"]) + "}";
            channel.BasicPublish("", Queue, null, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// 回传队列上 fpqqlsh 头为该流水号的消息（按到达顺序），最多等 timeoutMs 毫秒至少有 count 条
        /// </summary>
        public static List<JObject> Returned(string fpqqlsh, int count = 1, int timeoutMs = 10000)
        {
            List<JObject> found = null;
            WaitFor(() =>
            {
                found = Drain().Where(r => Header(r) == fpqqlsh).Select(r => JObject.Parse(Encoding.UTF8.GetString(r.Body.ToArray()))).ToList();
                return found.Count >= count;
            }, timeoutMs);
            return found;
        }

        /// <summary>
        /// 回传队列上满足条件的消息（按到达顺序）
        /// </summary>
        public static List<JObject> Returned(Func<JObject, bool> match, int count = 1, int timeoutMs = 10000)
        {
            List<JObject> found = null;
            WaitFor(() =>
            {
                found = Drain().Select(r => JObject.Parse(Encoding.UTF8.GetString(r.Body.ToArray()))).Where(match).ToList();
                return found.Count >= count;
            }, timeoutMs);
            return found;
        }

        /// <summary>
        /// 取走回传队列上新到的消息，连同之前取到的一起返回
        /// </summary>
        private static List<BasicGetResult> Drain()
        {
            BasicGetResult got;
            while ((got = channel.BasicGet(ReturnQueue, true)) != null)
            {
                returned.Add(got);
            }
            return returned;
        }

        private static string Header(BasicGetResult r)
        {
            object value = null;
            r.BasicProperties.Headers?.TryGetValue("fpqqlsh", out value);
            return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : value?.ToString();
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// 程序下发的开票请求报文（一行明细）：电子发票 business/REQUEST_COMMON_FPKJ，纸质发票（3、4）Kp/Fpxx/Fpsj/Fp，
        /// 机动车发票（5）business/body
        /// </summary>
        public static string InvoiceXml(int fplx, string gmfMc, string hjje, string hjse)
        {
            if (fplx == 5)
                return "<business><body><sfzhm></sfzhm><gfdwmc>" + gmfMc + "</gfdwmc><gfdwsbh>91310000MA1FL0001X</gfdwsbh><jshj>" + (decimal.Parse(hjje) + decimal.Parse(hjse))
                    + "</jshj><kpr>张三</kpr><bhsj>" + hjje + "</bhsj><zzsse>" + hjse + "</zzsse><cllx>轿车</cllx><cpxh>SVW7</cpxh><zzssl>0.13</zzssl>"
                    + "<spbm>1090305010000000000</spbm><cd>上海</cd><clsbdh>LSVAA4182E2000001</clsbdh><xcrs>5</xcrs></body></business>";
            if (fplx == 3 || fplx == 4)
                return "<Kp><Version>2.0</Version><Fpxx><Zsl>1</Zsl><Fpsj><Fp><Djh>1</Djh><Gfmc>" + gmfMc + "</Gfmc><Gfsh>91310000MA1FL0001X</Gfsh><Kpr>张三</Kpr>"
                    + "<Spxx><Sph><Xh>1</Xh><Spmc>服务费</Spmc><Jldw>次</Jldw><Spbm>3040201</Spbm><Slv>0.13</Slv><Dj>" + hjje + "</Dj><Sl>1</Sl><Je>" + hjje
                    + "</Je><Se>" + hjse + "</Se></Sph></Spxx></Fp></Fpsj></Fpxx></Kp>";
            return "<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><KPLX>0</KPLX><GMF_NSRSBH>91310000MA1FL0001X</GMF_NSRSBH><GMF_MC>" + gmfMc + "</GMF_MC>"
                + "<KPR>张三</KPR><HJJE>" + hjje + "</HJJE><HJSE>" + hjse + "</HJSE></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><XMMC>服务费</XMMC>"
                + "<SPBM>3040201</SPBM><DW>次</DW><XMSL>1</XMSL><XMDJ>" + hjje + "</XMDJ><XMJE>" + hjje + "</XMJE><SL>0.13</SL><SE>" + hjse
                + "</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
        }

        /// <summary>
        /// 开具一张纸质普通发票，返回其开票历史
        /// </summary>
        public static InvoiceHis IssuePaper()
        {
            return Issue("1", 3);
        }

        /// <summary>
        /// 开具一张发票（介质、类型），返回其开票历史
        /// </summary>
        public static InvoiceHis Issue(string fpjz, int fplx)
        {
            var lsh = NewSerial();
            Send("NewInvoice", new { fpqqlsh = lsh, fpjz, fplx, data = InvoiceXml(fplx, "购方丙", "80.00", "10.40") });
            Returned(lsh);
            return peldavik.windows.dzfp.DB.Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh);
        }

        public static string NewSerial()
        {
            return "LSH" + Guid.NewGuid().ToString("N").Substring(0, 20);
        }
    }

    /// <summary>
    /// 所有测试类同属一个集合，集合结束时清理共用环境
    /// </summary>
    [CollectionDefinition("Business")]
    public class BusinessCollection : ICollectionFixture<BusinessEnv>
    {
    }

    public sealed class BusinessEnv : IDisposable
    {
        public BusinessEnv()
        {
            TestEnv.Init();
        }

        public void Dispose()
        {
            TestEnv.Cleanup();
        }
    }
}
