/*
 * Compresses old log files from a fixed folder under the user's Personal folder into monthly zip
 * archives on a background task. Logs older than a year are deleted first, and each source file is
 * removed only after its archive has been written.
 */
using NLog;
using SevenZip;
using peldavik.windows.dzfp.Contract.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace peldavik.windows.dzfp.Business.Service
{
    public class LogService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 把旧的文件压缩，压缩后源文件被清理
        /// </summary>
        public void ClearLog()
        {
            // Runs on a task and returns at once; any error, including a missing log folder, is
            // only logged.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var pathfolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\GardeVo\\log";
                    var fileDirectoryInfo = new DirectoryInfo(pathfolder);
                    var fileZipInfos = new List<FileZipInfo>();
                    //保留最近一个月的数据
                    var lastLogDataTime = DateTime.Now.AddMonths(-1);
                    // Deletes year-old files, zip archives included, before grouping, so they are
                    // never archived; the second GetFiles call sees the folder after these
                    // deletions.
                    DeletePriviousLos(fileDirectoryInfo.GetFiles());

                    // Non-zip files last written at least a month ago are grouped by the year
                    // digits followed by the unpadded month, so March gives the year followed by
                    // 3. Each group becomes one archive of that name in the same folder, and the
                    // .zip filter keeps archives out of later runs.
                    foreach (var zipFiles in fileDirectoryInfo.GetFiles().Where(x => x.Extension != ".zip" && x.LastWriteTime <= lastLogDataTime)
                                                          .GroupBy(x => x.LastWriteTime.Year.ToString() + x.LastWriteTime.Month.ToString()))
                    {
                        FileZipInfo fileZipInfo = new FileZipInfo();
                        fileZipInfo.FileNames = zipFiles.ToList().Select(x => x.FullName).ToArray();
                        fileZipInfo.ZipName = $"{zipFiles.Key}.zip";
                        fileZipInfos.Add(fileZipInfo);
                    }

                    foreach (var fileZipInfo in fileZipInfos)
                    {
                        try
                        {
                            // Source files are deleted only when compression reports success; a
                            // failed group keeps its files for the next run.
                            if (!ToZip(pathfolder + "\\" + $"{fileZipInfo.ZipName}", fileZipInfo.FileNames))
                            {
                                logger.Error("压缩日志出现问题" + fileZipInfo.ZipName);
                                continue;
                            }
                            foreach (var fileZip in fileZipInfo.FileNames)
                            {
                                File.Delete(fileZip);
                            }
                        }
                        catch (Exception e)  // 有时会出现“Unable to update the Zip archive.”错误，因此强行捕获所有异常
                        {
                            logger.Error("压缩日志出现问题" + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }
            });
        }

        /// <summary>
        /// 删除一年之前的日志文件
        /// </summary>
        /// <param name="fileInfos"></param>
        private static void DeletePriviousLos(FileInfo[] fileInfos)
        {
            var periousYear = DateTime.Now.AddYears(-1);
            foreach (var fileInfo in fileInfos.Where(x => x.LastWriteTime < periousYear).ToList())
            {
                File.Delete(fileInfo.FullName);
            }
        }
        /// <summary>
        /// 这个是用来压缩文件的方法
        /// </summary>
        /// <param name="zip"></param>
        /// <param name="fileFullNames"></param>
        /// <returns></returns>
        public static bool ToZip(string zip, params string[] fileFullNames)
        {
            try
            {
                SevenZipCompressor tmpCompress = new SevenZipCompressor();
                tmpCompress.CompressFiles(zip, fileFullNames);
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
