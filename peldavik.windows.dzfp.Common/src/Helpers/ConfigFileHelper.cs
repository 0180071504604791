/*
 * Reads and writes JSON settings files under one configuration folder, whose location comes from
 * the settable Folder property. Every path is built by appending a file name, which may include a
 * subfolder, to ConfigFolder(), so readers and writers of the same name reach the same file.
 * InitConfig creates the folder before AppConfigHelper loads its settings. A missing file reads
 * back as the type's default value, not an error.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 配置文件（json）的读写。所有配置文件和本地数据库 clientdb.dll 都在配置目录下。
    /// </summary>
    public static class ConfigFileHelper
    {
        /// <summary>
        /// 主配置（开票设置）文件名，不存在说明尚未初始化
        /// </summary>
        public const string SettingFile = "InvoiceSetting.json";

        /// <summary>
        /// 配置目录，默认为程序目录下的 Config（可改到其他目录，例如测试用的临时目录）
        /// </summary>
        public static string Folder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");

        /// <summary>
        /// 配置目录的全路径（以目录分隔符结尾）
        /// </summary>
        public static string ConfigFolder()
        {
            // Trimming and then adding back one separator always leaves exactly one at the end, so
            // "C:\App\Config\" and "C:\App\Config" both become "C:\App\Config\"; callers append
            // file names directly to this.
            return Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// 主配置是否存在
        /// </summary>
        public static bool ExistConfig()
        {
            return File.Exists(ConfigFolder() + SettingFile);
        }

        /// <summary>
        /// 登录前创建配置目录并加载配置
        /// </summary>
        public static void InitConfig()
        {
            Directory.CreateDirectory(ConfigFolder());
            AppConfigHelper.GetInstance();
        }

        /// <summary>
        /// 读取配置，文件不存在时返回null
        /// </summary>
        public static T ReadConfig<T>(string fileName)
        {
            var file = ConfigFolder() + fileName;
            if (!File.Exists(file))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file, Encoding.UTF8));
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        public static void SaveConfig<T>(string fileName, T obj)
        {
            var file = ConfigFolder() + fileName;
            // Per-device names such as "id\file.json" point into a subfolder that may not exist
            // yet, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(obj, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// 按设备保存配置：配置目录\设备标识\文件名（读取用 ReadConfig(Path.Combine(settingId, fileName))）
        /// </summary>
        public static void SaveConfig<T>(string settingId, string fileName, T obj)
        {
            SaveConfig(Path.Combine(settingId, fileName), obj);
        }
    }
}
