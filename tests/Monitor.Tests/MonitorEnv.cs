using System;
using System.Collections.Generic;
using System.IO;
using CryptService;
using Newtonsoft.Json;
using Platform;
using TaxBureau;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

// 配置和服务（本地密码服务的端口是写定的）都是进程共享的，测试依次执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peldavik.windows.dzfp.Monitor.Tests
{
    /// <summary>
    /// Test classes marked [Collection("monitor")] share one MonitorEnv for the whole run.
    /// </summary>
    [CollectionDefinition("monitor")]
    public class MonitorCollection : ICollectionFixture<MonitorEnv>
    {
    }

    /// <summary>
    /// 临时配置目录，平台、税局和本地密码服务（127.0.0.1:28000）的替身
    /// </summary>
    public sealed class MonitorEnv : IDisposable
    {
        public const string Nsrsbh = "91320100MO0000001D";
        public const string CaPassword = "12345678";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "monitor-tests-" + Guid.NewGuid().ToString("N"));
        public PlatformServer Platform { get; } = new PlatformServer();
        public TaxBureauServer Bureau { get; } = new TaxBureauServer();
        /// <summary>
        /// The certificate double accepts only CaPassword. Tests pass "wrong" to reach the failure
        /// path.
        /// </summary>
        public CryptServer Crypt { get; } = new CryptServer(new TaxCert { Nsrsbh = Nsrsbh, Password = CaPassword });

        public MonitorEnv()
        {
            // Point the config folder at the temp folder before anything reads or saves settings.
            ConfigFileHelper.Folder = Path.Combine(folder, "Config");
            Platform.Start();
            Bureau.Start();
            Crypt.Start();
            Platform.TaxAddress = Bureau.BaseUrl;
            var helper = AppConfigHelper.GetInstance();
            var settings = Settings.Default();
            settings.IpAddress = "127.0.0.1";
            // The client is aimed at the platform double's port on 127.0.0.1.
            settings.Port = new Uri(Platform.BaseUrl).Port.ToString();
            helper.SaveSettings(settings);
            helper.Setting = new InvoiceSetting { Nsrsbh = Nsrsbh, CaPassword = CaPassword, bRZ = true };
            // NetConfig.txt is read from the Config folder next to the test binaries.
            helper.NetAddr = JsonConvert.DeserializeObject<Dictionary<string, NetAddrItem>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "NetConfig.txt")));
        }

        public void Dispose()
        {
            Platform.Dispose();
            Bureau.Dispose();
            Crypt.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
