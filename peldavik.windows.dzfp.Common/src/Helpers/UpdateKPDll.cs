/*
 * Copies files from the KPDll folder beside the program into the configured invoicing-software
 * folder. A target file is replaced only when it is missing or has an older last write time.
 */
using System;
using System.IO;

namespace peldavik.windows.dzfp.Common.Helpers
{
    public static class UpdateKPDll
    {
        /// <summary>
        /// 把程序目录下 KPDll 中较新的文件复制到开票软件目录
        /// </summary>
        public static void UpdateDll()
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KPDll");
            var target = AppConfigHelper.GetInstance().Setting.SoftFolder;
            // Does nothing if either folder is missing or the target is not set.
            if (!Directory.Exists(source) || string.IsNullOrEmpty(target) || !Directory.Exists(target))
            {
                return;
            }
            // Only top-level files are copied; subfolders are ignored.
            foreach (var file in Directory.GetFiles(source))
            {
                var dest = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(dest) || File.GetLastWriteTime(dest) < File.GetLastWriteTime(file))
                {
                    File.Copy(file, dest, true);
                }
            }
        }
    }
}
