// Stand-in for SevenZipSharp's SevenZipCompressor (not served, and it needs the native 7z.dll): only the members
// LogService calls, handing the work on to DotNetZip. Writes a zip archive of the given files (no folder paths);
// an existing archive is added to.
using System.IO;
using Ionic.Zip;

namespace SevenZip
{
    public class SevenZipCompressor
    {
        /// <summary>
        /// 把文件压缩到压缩包（压缩包已存在时追加，同名文件覆盖）
        /// </summary>
        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            using (var zip = File.Exists(archiveName) ? ZipFile.Read(archiveName) : new ZipFile())
            {
                foreach (var file in fileFullNames)
                {
                    zip.UpdateFile(file, "");
                }
                zip.Save(archiveName);
            }
        }
    }
}
