/*
 * Locates the invoicing software's SQLite invoice database. The layout is detected from the
 * configured software folder: if its Bin subfolder holds a directory whose name contains a dot,
 * the old layout is assumed; otherwise the new one. GetHXDBFile then builds the path from nsrsbh
 * and jqbh in the matching layout.
 */
using System.IO;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.Helpers
{
    /// <summary>
    /// 航信开票软件的安装目录与发票数据库
    /// </summary>
    public static class HxConfigHelper
    {
        /// <summary>
        /// 航信开票软件的发票数据库文件名
        /// </summary>
        private const string HXDBName = "xxfp.db";

        public static string GetHXDBname()
        {
            return HXDBName;
        }

        /// <summary>
        /// 设置的税控软件目录：老版本在 Bin 下按“税号.机器编号”建目录，新版本在目录下建“税号.机器编号\bin”
        /// </summary>
        public static HxSoftFolder GetHxSoftFolder()
        {
            // A null setting becomes empty, so Path.Combine gives the relative "Bin", and
            // detection then looks in the working directory.
            var folder = AppConfigHelper.GetInstance().Setting.SoftFolder ?? string.Empty;
            var bin = Path.Combine(folder, "Bin");
            // Any dotted subfolder name counts, for example Bin\A.B gives Old; a missing Bin or
            // one without dotted subfolders gives New.
            var old = Directory.Exists(bin) && Directory.GetDirectories(bin).Any(d => Path.GetFileName(d).Contains("."));
            return new HxSoftFolder { Version = old ? HxVersion.Old : HxVersion.New };
        }

        /// <summary>
        /// 纳税人（税号、机器编号）在开票软件目录下的发票数据库
        /// </summary>
        public static string GetHXDBFile(string softFolder, string nsrsbh, string jqbh)
        {
            var folder = nsrsbh + "." + jqbh;
            // The layout comes from the configured folder, not from softFolder, so both should
            // point to the same installation.
            if (GetHxSoftFolder().Version == HxVersion.Old)
            {
                // With nsrsbh A and jqbh B this gives softFolder\Bin\A.B\xxfp.db, and the new
                // layout gives softFolder\A.B\bin\xxfp.db.
                return Path.Combine(softFolder, "Bin", folder, HXDBName);
            }
            return Path.Combine(softFolder, folder, "bin", HXDBName);
        }
    }

    public class HxSoftFolder
    {
        public HxVersion Version { get; set; }
    }

    public enum HxVersion
    {
        Old,
        New
    }
}
