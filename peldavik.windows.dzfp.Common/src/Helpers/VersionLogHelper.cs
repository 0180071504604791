/*
 * Loads and saves the version notes as a JSON file in the config folder; a missing file gives a
 * new object whose FirstLogin is true.
 */
using peldavik.windows.dzfp.Common.Model;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 版本更新说明（配置目录下 VersionLog.json）
    /// </summary>
    public static class VersionLogHelper
    {
        private const string VersionLogFile = "VersionLog.json";

        public static VerionLogConfig GetVerisonLog()
        {
            return ConfigFileHelper.ReadConfig<VerionLogConfig>(VersionLogFile) ?? new VerionLogConfig();
        }

        public static void SaveVerisonLog(VerionLogConfig config)
        {
            ConfigFileHelper.SaveConfig(VersionLogFile, config);
        }
    }
}
