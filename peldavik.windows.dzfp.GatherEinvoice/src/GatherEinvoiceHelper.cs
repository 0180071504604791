/*
 * Checks whether the attached tax device belongs to a given taxpayer number, and searches a
 * directory for an entry whose name matches a regular expression. The device check runs under one
 * static lock, so concurrent callers read the device and write its ID into the shared app
 * configuration one at a time. That check also overwrites the configured machine number as a side
 * effect. The directory search logs and returns null when the directory is missing or no name
 * matches.
 */
using System;
using System.IO;
using Hxzt;
using NLog;
using System.Text.RegularExpressions;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public static class GatherEinvoiceHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Greedy capture of the text between an opening parenthesis and the last closing one, so
        /// "cb(a(b))" yields "a(b)" without the outer parentheses.
        /// </summary>
        private const string RESPONSE_PATTERN = @"(?<=\()(.*)(?=\))";


        private static object _lockCryptCtl = new object();

        /// <summary>
        /// 比对企业税号
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <returns></returns>
        public static bool GetBConnection(string nsrsbh)
        {
            lock (_lockCryptCtl)
            {
                YYDeviceInfo.GetDeviceName();
                AppConfigHelper.GetInstance().MachineNumber = AbstractTaxDevice.GetTaxDevice().TaxDeviceID;
                if (AbstractTaxDevice.GetTaxDevice().Nsrsbh.Equals(nsrsbh, StringComparison.CurrentCultureIgnoreCase))
                    return true;
                else
                    return false;
            }
        }
      
        /// <summary>
        /// 查找目录下名称与正则表达式匹配的文件或文件夹
        /// </summary>
        /// <param name="strPath">目录路径</param>
        /// <param name="strRegex">数据库文件名正则表达式</param>
        private static String FindFile(String strPath, String strRegex)
        {
            DirectoryInfo dir = new DirectoryInfo(strPath);
            Regex reg = new Regex(strRegex);
            FileSystemInfo[] fileinfo;
            try
            {
                fileinfo = dir.GetFileSystemInfos();
            }
            catch (DirectoryNotFoundException ex)
            {
                logger.Error("GatherEinvoiceHelper findFile failedMessage: " + ex.Message
               + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine
               + "InnerException: " + (ex.InnerException == null ? null : ex.InnerException.ToString()));
                return null;
            }
            foreach (FileSystemInfo fsi in fileinfo)
            {
                // IsMatch is unanchored, so the pattern may match anywhere in the name; the first
                // match in enumeration order wins.
                if (reg.IsMatch(fsi.Name))
                {
                    logger.Info("数据库目录文件" + fsi.Name);
                    return fsi.Name;
                }
            }
            logger.Error(String.Format("未找到匹配模式串:{0}的文件或文件夹", strRegex));
            return null;
        }
       
    }
}
