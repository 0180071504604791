/*
 * Builds the environment shared by every test class in the "gather" collection: temp device and
 * soft folders, environment variables for the device home and the pipe certificate, a
 * PlatformServer and a TaxBureauServer, and the app settings pointing at them. The platform is
 * started first so its port can go into the saved settings, and it is told the bureau's URL as the
 * tax address that PrivateApiTests reads back. Tests build their invoice databases under Folder
 * and SoftFolder. Dispose stops both servers and the pipe server process, clears the device home
 * variable and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Platform;
using TaxBureau;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

// 配置、设备和服务都是进程共享的，测试依次执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peldavik.windows.dzfp.GatherEinvoice.Tests
{
    /// <summary>
    /// The name must match the [Collection("gather")] attribute on each test class for them to
    /// share one GatherEnv instance.
    /// </summary>
    [CollectionDefinition("gather")]
    public class GatherCollection : ICollectionFixture<GatherEnv>
    {
    }

    /// <summary>
    /// 临时目录下的配置、航信金税盘替身和开票软件目录，平台与税局的替身，以及管道服务的证书
    /// </summary>
    public sealed class GatherEnv : IDisposable
    {
        public const string Nsrsbh = "91320100GA0000001C";
        public const string Jqbh = "499000000009";
        public const string CaPassword = "12345678";

        /// <summary>
        /// Public so the gather tests can create invoice databases under it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "gather-tests-" + Guid.NewGuid().ToString("N"));
        public PlatformServer Platform { get; } = new PlatformServer();
        public TaxBureauServer Bureau { get; } = new TaxBureauServer();

        /// <summary>
        /// Derived from Folder; it is the same path given to the helper's Setting and used by the
        /// HX gather tests.
        /// </summary>
        public string SoftFolder { get { return Path.Combine(Folder, "soft", "HX"); } }

        public GatherEnv()
        {
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", Path.Combine(Folder, "device"));
            // The token tests expect the pipe to answer with this tax number, and with this
            // password as the correct certificate password.
            Environment.SetEnvironmentVariable("PIPELINE_CERT_NSRSBH", Nsrsbh);
            Environment.SetEnvironmentVariable("PIPELINE_CERT_PASSWORD", CaPassword);
            Write("device/YYTC.ini", "nsrsbh=" + Nsrsbh, "jqbh=" + Jqbh, "skpbh=661234567899", "certPassword=" + CaPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "stock.PT=3200201130,1001,50,20240105");
            Write("device/HX/HX.ini", "TaxCode=" + Nsrsbh, "MachineNumber=" + Jqbh);
            Write("soft/HX/HX.ini", "TaxCode=" + Nsrsbh, "MachineNumber=" + Jqbh);

            ConfigFileHelper.Folder = Path.Combine(Folder, "Config");
            Platform.Start();
            Bureau.Start();
            // The platform reports the bureau's address, which PrivateApiTests compares with
            // Bureau.BaseUrl.
            Platform.TaxAddress = Bureau.BaseUrl;
            var helper = AppConfigHelper.GetInstance();
            var port = new Uri(Platform.BaseUrl).Port.ToString();
            var settings = Settings.Default();
            settings.IpAddress = "127.0.0.1";
            settings.Port = port;
            helper.SaveSettings(settings);
            // CaPassword here is the value the wrong-password token test changes and then
            // restores.
            helper.Setting = new InvoiceSetting { Nsrsbh = Nsrsbh, EquipmentCode = Jqbh, SoftFolder = SoftFolder, CaPassword = CaPassword, BillstationCode = "KPD01", bRZ = true };
            helper.TaxcardPwd = new TaxcardPWDSetting { CaPassword = CaPassword, TaxPWD = "" };
            helper.Corpid = "corp-1";
            helper.NetAddr = JsonConvert.DeserializeObject<Dictionary<string, NetAddrItem>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "NetConfig.txt")));
        }

        /// <summary>
        /// Creates missing parent folders and overwrites any existing file.
        /// </summary>
        public void Write(string file, params string[] lines)
        {
            var path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public void Dispose()
        {
            Platform.Dispose();
            Bureau.Dispose();
            // Stops the pipe server process that the token tests start.
            GettokenPipeClient.StopPipeserverProcess();
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            Directory.Delete(Folder, true);
        }
    }
}
