using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

namespace peldavik.windows.dzfp.Common.Tests
{
    public class ConfigTests : ConfigFolderTest
    {
        [Fact]
        public void SavedNetworkSettingsDriveTheBaseUrl()
        {
            // The default address is expected only because the temp folder has no saved settings
            // yet.
            var config = AppConfigHelper.GetInstance();
            // 没有保存过时用默认地址
            Assert.Equal("https://invoice-server.example:443", config.GetBaseUrl());

            var settings = config.GetSettings();
            settings.IpAddress = "127.0.0.1";
            settings.Port = "8080";
            settings.LoginOnAppStart = true;
            config.SaveSettings(settings);

            Assert.True(config.GetSettings().LoginOnAppStart);
            Assert.Equal("http://127.0.0.1:8080", config.GetBaseUrl());
        }

        [Fact]
        public void BaseUrlFromPartsKeepsSchemeAndFallsBackToPlatform()
        {
            var config = AppConfigHelper.GetInstance();
            // These saved settings are the fallback when the address argument is empty.
            config.SaveSettings(new Settings { IpAddress = "127.0.0.1", Port = "9000" });

            Assert.Equal("https://tax.example:8443", config.GetBaseUrl("https://tax.example/", "8443"));
            // An address that already carries a port keeps it, and the port argument is not used.
            Assert.Equal("http://tax.example:81", config.GetBaseUrl("http://tax.example:81", "8443"));
            // An empty address with a null port falls back to the saved IP and port.
            Assert.Equal("http://127.0.0.1:9000", config.GetBaseUrl("", null));
        }

        [Fact]
        public void DeviceFileIsSavedPerDeviceAndReadBack()
        {
            // Nothing has been saved for dev1 yet, so ReadConfig gives null rather than throwing.
            Assert.Null(ConfigFileHelper.ReadConfig<TaxcardPWDSetting>(Path.Combine("dev1", AppConfigHelper.CardPasswordSetting)));

            ConfigFileHelper.SaveConfig("dev1", AppConfigHelper.CardPasswordSetting, new TaxcardPWDSetting { TaxPWD = "88888888", CaPassword = "12345678" });

            var read = ConfigFileHelper.ReadConfig<TaxcardPWDSetting>(Path.Combine("dev1", AppConfigHelper.CardPasswordSetting));
            Assert.Equal("88888888", read.TaxPWD);
            Assert.Equal("12345678", read.CaPassword);
            Assert.True(File.Exists(Path.Combine(Folder, "dev1", AppConfigHelper.CardPasswordSetting)));
        }

        [Fact]
        public void EarlierConfigurationIsMigratedOnFirstStart()
        {
            // ExistConfig must be false first, to show that the later MatchPreviewConfig call
            // created the setting file.
            Assert.False(ConfigFileHelper.ExistConfig());
            // 没有旧配置时什么都不做
            AppConfigHelper.MatchPreviewConfig();
            Assert.False(ConfigFileHelper.ExistConfig());

            // Saved under the older file name. Migration carries Nsrsbh and BillstationCode into
            // the setting file and EquipmentCode into the loaded instance.
            ConfigFileHelper.SaveConfig("PreviewInvoiceSetting.json", new PreviewInvoiceSetting { Nsrsbh = "91110000000000000X", EquipmentCode = "661234567890", BillstationCode = "KP01" });
            AppConfigHelper.MatchPreviewConfig();

            Assert.True(ConfigFileHelper.ExistConfig());
            var saved = ConfigFileHelper.ReadConfig<InvoiceSetting>(ConfigFileHelper.SettingFile);
            Assert.Equal("91110000000000000X", saved.Nsrsbh);
            Assert.Equal("KP01", saved.BillstationCode);
            Assert.Equal("661234567890", AppConfigHelper.GetInstance().Setting.EquipmentCode);
        }

        [Fact]
        public void ShippedAddressMapHasEveryKeyTheCodeReads()
        {
            // Reads the Config folder shipped beside the test binaries. Dispose still restores the
            // old folder afterwards.
            ConfigFileHelper.Folder = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config");
            var map = NetConfigHelper.GetMapFile("NetConfig.txt");

            var urlKeys = new[] { "sendInventory", "syncBlankUrl", "getFpdmServiceExist", "sendFpdmInfo", "gatherFailUrl", "GetTaxAddress",
                "GetCommuType", "ymbbGetUrl", "GetSignKsy", "vatcheckurl", "checkTokenExpireUrl", "publickeyUrl", "saveEinvoicesUrl",
                "taxMechStatusUrl", "taxMechTokenUrl", "loginPubkey", "selectCorp", "getCorpList", "swithcCorp" };
            // Each URL must be non-empty and must not start with "/". The key is passed as the
            // message, so a failure names the key.
            Assert.All(urlKeys, k => Assert.False(string.IsNullOrEmpty(map[k].Url) || map[k].Url.StartsWith("/"), k));
            Assert.False(string.IsNullOrEmpty(map["instantMessageAddress"].Domain));
            Assert.False(string.IsNullOrEmpty(map["outputinstantMessageAddress"].Domain));
        }

        [Fact]
        public void InstalledSoftwareVersionAndDatabaseAreFound()
        {
            // A device folder with no Setting.ini and no .db file gives BW and an empty database
            // path.
            var soft = Path.Combine(Folder, "soft");
            Directory.CreateDirectory(Path.Combine(soft, "661234567890"));
            Assert.Equal(BWVersion.BW, AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(soft, out string none));
            Assert.Equal("", none);

            // Only Version under [Setting] counts, and the spaces around "=" must not matter.
            File.WriteAllText(Path.Combine(soft, "Setting.ini"), "[Other]\r\nVersion=SD\r\n[Setting]\r\nVersion = V52032\r\n");
            // The database is found as <device folder>/<device folder name>.db. An empty file is
            // enough.
            File.WriteAllText(Path.Combine(soft, "661234567890", "661234567890.db"), "");

            Assert.Equal(BWVersion.V52032, AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(soft, out string db));
            Assert.Equal(Path.Combine(soft, "661234567890", "661234567890.db"), db);
        }
    }
}
