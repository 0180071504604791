/*
 * Checks a Windows print queue for pending jobs or fault states, and picks the configured printer
 * for an invoice type. Both public checks go through CheckQueue, which treats two kinds of failure
 * differently. If the printing subsystem itself cannot load, the check is skipped and reports no
 * problem. Any other error is reported as a problem, with its message in err.
 */
using System;
using System.IO;
using System.Printing;
using NLog;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 打印机状态和打印机名称
    /// </summary>
    public static class PrintHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 打印机是否还有打印任务
        /// </summary>
        public static bool ExistPrintJob(string printer, ref string err)
        {
            return CheckQueue(printer, ref err, false);
        }

        /// <summary>
        /// 打印机是否有问题（脱机、缺纸、卡纸等）
        /// </summary>
        public static bool ExistPrintProblem(string printer, ref string err)
        {
            return CheckQueue(printer, ref err, true);
        }

        /// <summary>
        /// Returns true when the caller should stop, with err saying why; a false result leaves err
        /// untouched.
        /// </summary>
        private static bool CheckQueue(string printer, ref string err, bool problem)
        {
            try
            {
                return QueryQueue(printer, ref err, problem);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
                // 没有Windows打印系统时无法检查，不拦截
                logger.Error("无法检查打印机" + printer + "：" + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                err = "获取打印机" + printer + "的状态失败：" + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// 单独的方法：没有打印系统（System.Printing）时在调用处抛出，由上面捕获
        /// </summary>
        private static bool QueryQueue(string printer, ref string err, bool problem)
        {
            // A null or empty printer name means the default queue of the local print server.
            using (var server = new LocalPrintServer())
            using (var queue = string.IsNullOrEmpty(printer) ? server.DefaultPrintQueue : server.GetPrintQueue(printer))
            {
                if (problem)
                {
                    var status = PrintQueueStatus.Error | PrintQueueStatus.Offline | PrintQueueStatus.PaperJam | PrintQueueStatus.PaperOut
                        | PrintQueueStatus.PaperProblem | PrintQueueStatus.NotAvailable | PrintQueueStatus.DoorOpen
                        | PrintQueueStatus.OutOfMemory | PrintQueueStatus.UserIntervention;
                    // One flag is enough; for example, a queue that is only Offline still returns
                    // true.
                    if ((queue.QueueStatus & status) != 0)
                    {
                        err = "打印机" + queue.Name + "状态异常：" + queue.QueueStatus;
                        return true;
                    }
                }
                else if (queue.NumberOfJobs > 0)
                {
                    err = "打印机" + queue.Name + "还有" + queue.NumberOfJobs + "个打印任务";
                    return true;
                }
                // The problem check ignores queued jobs, and the job check ignores status flags.
                return false;
            }
        }

        /// <summary>
        /// 发票类型对应的打印机（开票设置中的打印设置）
        /// </summary>
        public static string GetPrintName(FPLX fplx, bool hasQd)
        {
            var print = AppConfigHelper.GetInstance().Setting.PrintSetting;
            var special = fplx == FPLX.PaperSpecial || fplx == FPLX.Parper_CPY_ZY;
            // hasQd picks a list printer before any type-specific choice, so a motor-vehicle
            // invoice with a list goes to the ordinary list printer.
            if (hasQd)
            {
                return special ? print.PrinterNameZPQD : print.PrinterNamePTQD;
            }
            if (special)
            {
                return print.PrinterNameZP;
            }
            switch (fplx)
            {
                case FPLX.PaperMotor:
                    return print.PrinterNameJDC;
                case FPLX.PaperESC:
                    return print.PrinterNameESC;
                case FPLX.Parper_ZZPT_JP:
                case FPLX.Paper_CPY_JSFP:
                    return print.PrinterNameJP;
                default:
                    return print.PrinterName;
            }
        }
    }
}
