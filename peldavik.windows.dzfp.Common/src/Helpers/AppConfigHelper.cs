/*
 * A process-wide singleton holding configuration read from files and the session values set at
 * login. The private constructor reads the invoice settings, config.json and the remaining-invoice
 * warning list once, and copies the OFD address and port out of config.json; Settings.json and
 * EnableSettings.json are instead reread on every Get call. URL helpers build base addresses from
 * a host and port, and the software helpers inspect a BW software folder for its version and
 * database file. Login values are plain properties that nothing here saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using peldavik.windows.dzfp.Common.Text;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 全局配置：配置目录下的配置文件，以及登录时获得的信息（token、租户、MQ地址、开票点等）
    /// </summary>
    public class AppConfigHelper
    {
        private const string SettingsFile = "Settings.json";
        private const string EnableSettingsFile = "EnableSettings.json";
        private const string RemainLimitWarnFile = "RemainLimitWarn.json";
        private const string ConfigFileName = "config.json";
        private const string PreviewSettingFile = "PreviewInvoiceSetting.json";

        /// <summary>
        /// 税控设备口令的配置文件名（按设备保存）
        /// </summary>
        public const string CardPasswordSetting = "TaxcardPWDSetting.json";

        /// <summary>
        /// Double-checked locking guards creation only; once instance is set, GetInstance returns
        /// it without locking.
        /// </summary>
        private static readonly object _lock = new object();
        private static AppConfigHelper instance;

        /// <summary>
        /// 首次使用（登录时还没有配置）
        /// </summary>
        public static bool FirstInitlize { get; set; }

        private AppConfigHelper()
        {
            // When ReadConfig returns null, Setting and ConfigFile become empty objects, but
            // RemainLimitWarn stays null.
            Setting = ConfigFileHelper.ReadConfig<InvoiceSetting>(ConfigFileHelper.SettingFile) ?? new InvoiceSetting();
            ConfigFile = ConfigFileHelper.ReadConfig<Dictionary<string, string>>(ConfigFileName) ?? new Dictionary<string, string>();
            RemainLimitWarn = ConfigFileHelper.ReadConfig<List<RemainLimitWarnInfo>>(RemainLimitWarnFile);
            // Absent keys leave the OFD address and port null; later edits to ConfigFile do not
            // reach them.
            ConfigFile.TryGetValue("OFDUrlAddress", out string ofdUrlAddress);
            ConfigFile.TryGetValue("OFDUrlPort", out string ofdUrlPort);
            OFDUrlAddress = ofdUrlAddress;
            OFDUrlPort = ofdUrlPort;
        }

        public static AppConfigHelper GetInstance()
        {
            if (instance == null)
            {
                lock (_lock)
                {
                    if (instance == null)
                    {
                        instance = new AppConfigHelper();
                    }
                }
            }
            return instance;
        }

        #region 配置文件
        /// <summary>
        /// 开票设置
        /// </summary>
        public InvoiceSetting Setting { get; set; }

        /// <summary>
        /// 其他配置项（config.json），如 DataRepairInterval、OFDUrlAddress、OFDUrlPort、Platform
        /// </summary>
        public Dictionary<string, string> ConfigFile { get; }

        /// <summary>
        /// OFD下载地址
        /// </summary>
        public string OFDUrlAddress { get; set; }

        /// <summary>
        /// OFD下载端口
        /// </summary>
        public string OFDUrlPort { get; set; }

        /// <summary>
        /// 剩余发票预警设置
        /// </summary>
        public List<RemainLimitWarnInfo> RemainLimitWarn { get; set; }

        public void SaveFPRemainLimitWarnInfo(List<RemainLimitWarnInfo> list)
        {
            // Writes the list to disk only; RemainLimitWarn in memory keeps its old value unless
            // the caller sets it.
            ConfigFileHelper.SaveConfig(RemainLimitWarnFile, list);
        }

        /// <summary>
        /// 网络和启动设置，没有保存过时为默认值
        /// </summary>
        public Settings GetSettings()
        {
            // Read fresh on each call, so saved changes apply immediately; GetBaseUrl depends on
            // this.
            return ConfigFileHelper.ReadConfig<Settings>(SettingsFile) ?? Settings.Default();
        }

        public void SaveSettings(Settings settings)
        {
            ConfigFileHelper.SaveConfig(SettingsFile, settings);
        }

        public EnableSettings GetEnableSettings()
        {
            return ConfigFileHelper.ReadConfig<EnableSettings>(EnableSettingsFile) ?? EnableSettings.Default();
        }

        /// <summary>
        /// 迁移旧版本的开票设置（PreviewInvoiceSetting.json），迁移后主配置存在
        /// </summary>
        public static void MatchPreviewConfig()
        {
            // Migration is skipped once ExistConfig is true, so a later run never overwrites it;
            // with no preview file nothing happens.
            if (ConfigFileHelper.ExistConfig())
            {
                return;
            }
            var preview = ConfigFileHelper.ReadConfig<PreviewInvoiceSetting>(PreviewSettingFile);
            if (preview == null)
            {
                return;
            }
            var setting = GetInstance().Setting;
            // Preview values are copied onto the live Setting before saving, so memory and file
            // agree.
            preview.CopyAttributeTo(setting);
            ConfigFileHelper.SaveConfig(ConfigFileHelper.SettingFile, setting);
        }
        #endregion

        #region 地址
        /// <summary>
        /// 接口地址表（登录时由 NetConfigHelper.GetMapFile 加载）
        /// </summary>
        public Dictionary<string, NetAddrItem> NetAddr { get; set; }

        /// <summary>
        /// 平台地址（不以/结尾）：服务器地址可带协议，不带时443端口用https，其他用http
        /// </summary>
        public string GetBaseUrl()
        {
            var settings = GetSettings();
            return ComposeUrl(settings.IpAddress, settings.Port);
        }

        /// <summary>
        /// 由地址和端口拼出地址（不以/结尾），地址为空时为平台地址
        /// </summary>
        public string GetBaseUrl(string domain, string port)
        {
            // A null or empty domain ignores port and falls back to the platform address from
            // Settings.json.
            return string.IsNullOrEmpty(domain) ? GetBaseUrl() : ComposeUrl(domain, port);
        }

        private static string ComposeUrl(string domain, string port)
        {
            domain = (domain ?? "").Trim().TrimEnd('/');
            port = port?.Trim();
            var hasScheme = domain.Contains("://");
            var host = hasScheme ? domain.Substring(domain.IndexOf("://") + 3) : domain;
            // The colon test looks only at the part after the scheme, so the scheme's own colon
            // does not stop the port being added.
            if (!string.IsNullOrEmpty(port) && !host.Contains(":"))
            {
                domain += ":" + port;
            }
            if (!hasScheme)
            {
                domain = (port == "443" ? "https://" : "http://") + domain;
            }
            return domain;
        }
        #endregion

        #region 登录信息
        /// <summary>
        /// Session values set after login; they last only for the life of the process.
        /// </summary>
        public string Token { get; set; }

        public string AuthToken { get; set; }

        public string Corpid { get; set; }

        /// <summary>
        /// 选择的租户
        /// </summary>
        public CorpInfo Corpinfo { get; set; }

        /// <summary>
        /// MQ连接地址
        /// </summary>
        public string MqUri { get; set; }

        /// <summary>
        /// 输出通道地址
        /// </summary>
        public string SocketAddress { get; set; }

        public List<Billingstation> Billingstations { get; set; }

        public string Protocol { get; set; }

        public List<PrinterSetting> PrinterSettings { get; set; }

        /// <summary>
        /// 税控设备口令（登录时填写）
        /// </summary>
        public TaxcardPWDSetting TaxcardPwd { get; set; } = new TaxcardPWDSetting();

        /// <summary>
        /// 税局页面版本
        /// </summary>
        public string Ymbb { get; set; }

        public string MachineNumber { get; set; }

        /// <summary>
        /// 注册码
        /// </summary>
        public string ZCM { get; set; }
        #endregion

        #region 开票软件
        /// <summary>
        /// 开票软件版本（软件目录下 Setting.ini 的 [Setting] Version，没有时为BW）和发票数据库文件（目录下第一个 .db 文件，没有时为空）
        /// </summary>
        public BWVersion GetBWSoftVersionAndDBfilename(string softFolder, out string dbFile)
        {
            // dbFile stays empty and the version BW unless the folder exists; a path to a file
            // uses its directory.
            dbFile = string.Empty;
            var version = BWVersion.BW;
            if (string.IsNullOrEmpty(softFolder))
            {
                return version;
            }
            var folder = File.Exists(softFolder) ? Path.GetDirectoryName(softFolder) : softFolder;
            if (!Directory.Exists(folder))
            {
                return version;
            }
            var ini = Path.Combine(folder, "Setting.ini");
            if (File.Exists(ini))
            {
                // On a failed parse TryParse sets version to default, which is BW as the first
                // member; names match in any case, so 'v51610' gives V51610.
                Enum.TryParse(TextUtil.getIniString("Setting", "Version", "", ini), true, out version);
            }
            // Subfolders are searched too, and the first full path in default string order wins,
            // e.g. a\x.db before b\a.db.
            dbFile = Directory.GetFiles(folder, "*.db", SearchOption.AllDirectories).OrderBy(p => p).FirstOrDefault() ?? string.Empty;
            return version;
        }

        /// <summary>
        /// 开票软件类型：目录名含“个人”的为个人版
        /// </summary>
        public equipmentType SoftFolderType(string softFolder)
        {
            // 个人 anywhere in the path, even in a parent directory, gives GeRen; null, empty or any
            // other path gives QiYe.
            if (!string.IsNullOrEmpty(softFolder) && softFolder.Contains("个人"))
            {
                return equipmentType.GeRen;
            }
            return equipmentType.QiYe;
        }
        #endregion
    }
}
