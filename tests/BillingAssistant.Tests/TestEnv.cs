using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Platform;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

// AppConfigHelper、设备与数据库都是进程内单例，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 全部测试类同属一个集合，集合结束时停止平台替身并删除临时目录
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppCleanup>
    {
    }

    public sealed class AppCleanup : IDisposable
    {
        public void Dispose()
        {
            TestEnv.Platform.Dispose();
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            try { Directory.Delete(TestEnv.Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// 测试共用的环境：临时配置目录（接口地址表指向平台替身）、航信金税盘替身、平台替身
    /// </summary>
    internal static class TestEnv
    {
        public const string Nsrsbh = "91320100TD0000001A";
        public const string CertPassword = "12345678";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly PlatformServer Platform = new PlatformServer();

        static TestEnv()
        {
            var config = Path.Combine(Folder, "Config");
            var device = Path.Combine(Folder, "device");
            Directory.CreateDirectory(config);
            ConfigFileHelper.Folder = config;
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", device);
            Write(Path.Combine(device, "YYTC.ini"), "nsrsbh=" + Nsrsbh, "jqbh=499000000001", "skpbh=661234567890", "certPassword=" + CertPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "offlineHours=72", "offlineLimit=100000", "invLimit=99999.99",
                "stock.PT=3200201130,1001,50,20240105");
            Write(Path.Combine(device, "HX", "HX.ini"), "TaxCode=" + Nsrsbh, "MachineNumber=0");

            Platform.Start();
            var uri = new Uri(Platform.BaseUrl);
            var settings = Settings.Default();
            settings.IpAddress = uri.Host;
            settings.Port = uri.Port.ToString();
            AppConfigHelper.GetInstance().SaveSettings(settings);
            // 接口地址表：平台替身的路径
            var netAddr = new Dictionary<string, NetAddrItem>
            {
                { "loginPubkey", new NetAddrItem { Url = PlatformServer.PubkeyPath } },
                { "selectCorp", new NetAddrItem { Url = PlatformServer.LoginPath } },
                { "getCorpList", new NetAddrItem { Url = PlatformServer.CorpListPath } },
                { "swithcCorp", new NetAddrItem { Url = PlatformServer.SwitchCorpPath } }
            };
            File.WriteAllText(Path.Combine(config, "NetConfig.txt"), JsonConvert.SerializeObject(netAddr));

        }

        public static void Init()
        {
        }

        private static void Write(string file, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// 等待条件成立，最多 timeoutMs 毫秒
        /// </summary>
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
    }
}
