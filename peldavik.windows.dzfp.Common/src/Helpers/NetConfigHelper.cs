/*
 * Loads the named endpoint table from the config folder and gives an empty dictionary instead of
 * null when the file is absent, so lookups need no null check.
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Common.Helpers
{
    public static class NetConfigHelper
    {
        /// <summary>
        /// 读取配置目录下的接口地址表（json：名称 -> {Url, Domain}）
        /// </summary>
        public static Dictionary<string, NetAddrItem> GetMapFile(string fileName)
        {
            return ConfigFileHelper.ReadConfig<Dictionary<string, NetAddrItem>>(fileName) ?? new Dictionary<string, NetAddrItem>();
        }
    }
}
