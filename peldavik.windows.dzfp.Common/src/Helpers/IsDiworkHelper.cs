/*
 * Tells which deployment platform is configured by comparing the Platform entry of the loaded
 * config with a fixed name, ignoring case.
 */
namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 部署的平台：config.json 中的 Platform（yyuap、diwork、newyy、quadavio），没有时为标准平台
    /// </summary>
    public static class IsDiworkHelper
    {
        public static bool IsDiwork()
        {
            return IsPlatform("diwork");
        }

        public static bool IsYYuap()
        {
            return IsPlatform("yyuap");
        }

        public static bool IsNewYYuap()
        {
            return IsPlatform("newyy");
        }

        public static bool IsQuadaVio()
        {
            return IsPlatform("quadavio");
        }

        private static bool IsPlatform(string name)
        {
            // When the key is absent and platform stays null, string.Equals returns false for
            // every name, so all four checks are false.
            AppConfigHelper.GetInstance().ConfigFile.TryGetValue("Platform", out string platform);
            return string.Equals(platform, name, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
