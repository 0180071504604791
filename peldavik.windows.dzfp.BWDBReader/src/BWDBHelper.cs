/*
 * Converts between DateTime values and fractional day counts from 1899-12-30, copies native arrays
 * of zero-terminated UTF-8 strings into managed strings, and runs SQL queries through
 * Sqlite3.GetJdcData into a DataTable. PPCharToStrVec reads each pointer in turn and asks
 * GetNativeDataSize for its length before copying. QueryTable turns any exception into a logged
 * error, a null table and a false result.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using YYSqlite;

namespace peldavik.windows.dzfp.BWDBReader
{
    public static class BWDBHelper
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static IntPtr _db = new IntPtr();
        /// <summary>
        /// 当前目录
        /// </summary>
        private static string _currentDir = Directory.GetCurrentDirectory();
        private const string strDBPwd = "YOUR_DB_PASSWORD";



        /// <summary>
        /// 标准时间转换为1899-12-30到现在的天数
        /// </summary>
        public static double ToTimestamp(DateTime value)
        {
            // Days are fractional: noon on 1899-12-31 gives 1.5, and dates before the epoch give
            // negative values.
            TimeSpan span = value - new DateTime(1899, 12, 30, 0, 0, 0, 0);
            return span.TotalDays;
        }


        /// <summary>
        /// 1899-12-30到现在的天数转换为标准时间
        /// </summary>
        public static DateTime ConvertTimestamp(double timestamp)
        {
            DateTime start = new DateTime(1899, 12, 30, 0, 0, 0, 0);
            // Inverse of ToTimestamp, so 1.5 maps back to 1899-12-31 12:00; AddDays throws if the
            // result falls outside the DateTime range.
            return start.AddDays(timestamp);
        }


        /// <summary>
        /// 查询表回调函数
        /// </summary>
        static int QueryInfoCallback(IntPtr para, int n_column, ref IntPtr column_value, ref IntPtr column_name)
        {
            Console.WriteLine("\n");
            return 0;
        }

        private static int GetNativeDataSize(IntPtr ptr)
        {
            int size = 0;
            size = 0;
            // Counts bytes up to the first zero byte, so the pointer must reference a
            // zero-terminated buffer; the terminator itself is not counted.
            while (Marshal.ReadByte(ptr, size) > (byte)0)
            {
                size++;
            }
            return size;
        }

        private static unsafe void PPCharToStrVec(IntPtr intPtrResult, string[] strResult)
        {
            // Reads the native memory as an array of pointers; strResult.Length alone sets how
            // many entries are read.
            IntPtr* pCharArrary = (IntPtr*)intPtrResult.ToPointer();
            for (int i = 0; i < strResult.Length; i++)
            {
                IntPtr itemPtr = (IntPtr)pCharArrary[i];
                // Null entries and zero-length strings both become "", so the two cases can't be
                // told apart afterwards.
                if (itemPtr != IntPtr.Zero)
                {
                    int itemSize = GetNativeDataSize(itemPtr);
                    if (itemSize == 0)
                    {
                        strResult[i] = "";
                    }
                    else
                    {
                        byte[] byts = new byte[itemSize];
                        Marshal.Copy(itemPtr, byts, 0, itemSize);
                        strResult[i] = Encoding.UTF8.GetString(byts);
                    }
                }
                else
                {
                    strResult[i] = "";
                }
            }
        }


        /// <summary>
        /// 查询数据库表
        /// </summary>
        public static bool QueryTable(string selectSQL, string directory, string taxCode, string skpbh, out DataTable dt)
        {
            try
            {
                // All four arguments are passed straight through and the returned table is handed
                // back unchanged.
                dt = Sqlite3.GetJdcData(directory, taxCode, skpbh, selectSQL);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("查询数据库表失败，返回{0}", ex.ToString()));
                dt = null;
                return false;
            }
        }
    }
}
