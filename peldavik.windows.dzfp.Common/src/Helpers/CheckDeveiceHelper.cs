/*
 * Counts plug-and-play devices whose WMI name marks them as tax-control hardware, so callers can
 * stop when more than one is attached; any WMI failure is logged and treated as a pass.
 */
using System;
using System.Linq;
using System.Management;
using NLog;

namespace peldavik.windows.dzfp.Common.Helpers
{
    public static class CheckDeveiceHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 插入的税控设备（名称含税控、金税的即插即用设备）不超过1个时为true；无法检测时不拦截
        /// </summary>
        public static bool CheckDeveiceNumer()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity"))
                {
                    var count = searcher.Get().Cast<ManagementObject>()
                        .Select(p => p["Name"] as string)
                        .Count(p => p != null && (p.Contains("税控") || p.Contains("金税")));
                    // Zero devices also returns true; only two or more matching devices make the
                    // check fail.
                    return count <= 1;
                }
            }
            catch (Exception ex)
            {
                logger.Error("检测税控设备数量失败：" + ex.Message);
                return true;
            }
        }
    }
}
