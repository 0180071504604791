/*
 * Polls a result folder on a background thread and handles each file found there. Each file is
 * read as GBK text, moved into a sibling "_bak" folder, parsed, and then recorded locally as a
 * success or failure, with a return message sent through the MQ helper. Subclasses supply the
 * folder, the parser, the file filter, the success test and the records to build, so the base
 * class fixes only the order of these steps. Start launches the worker thread, which scans the
 * folder every two seconds until Stop sets the volatile flag and joins the thread. A file leaves
 * the watched folder before it is parsed, so a file whose move fails is seen again on the next
 * pass, while a moved file is not.
 */
using NLog;
using System.IO;
using System;

using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;

using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;

using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Business.Service
{
    public abstract class AbstractFileListenerService : IService, IDisposable
    {

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly RabbitMqService MqService;
        /// <summary>
        /// Built once in the constructor by the subclass and shared by every file the worker thread
        /// parses.
        /// </summary>
        private readonly ITaxResultParser<TaxMechResult> _taxResultParser;
        public List<string> ErrorMsg { get; set; } = new List<string>();

        /// <summary>
        /// Volatile so the worker thread sees the write made by Stop at its next loop check without
        /// any other locking.
        /// </summary>
        private volatile bool _shouldStop;
        private System.Threading.Thread _workerThread;


        protected abstract ITaxResultParser<TaxMechResult> InitTaxResultParser();
        protected abstract string GetPaperOutputFolder();
        protected abstract bool IsSuccess(TaxMechResult invoiceResult);
        protected abstract bool IgnoreFile(string filename);
        protected abstract InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content);
        protected abstract InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply);


        /// <summary>
        /// The abstract InitTaxResultParser runs here, before any subclass constructor body, so an
        /// override must not rely on fields the subclass sets in its own constructor.
        /// </summary>
        protected AbstractFileListenerService(RabbitMqService mqService)
        {
            MqService = mqService;
            _taxResultParser = InitTaxResultParser();
        }

        #region IService

        /// <summary>
        /// Returns false instead of throwing; false comes from an empty folder setting or from any
        /// exception while the worker is set up.
        /// </summary>
        public bool Start()
        {
            try
            {
                return CreateFileWatcher();
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }

            return false;
        }

        private bool CreateFileWatcher()
        {
            try
            {
                string folder = GetPaperOutputFolder();//税控服务器中将执行结果生成到目标文件夹
                // With no folder configured there is nothing to watch, so no thread is started and
                // Start reports false.
                if (string.IsNullOrEmpty(folder))
                {
                    return false;
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Reset before the thread starts so that a Start after an earlier Stop runs the
                // loop again.
                _shouldStop = false;
                _workerThread = new System.Threading.Thread(ScanFolder);
                _workerThread.Start();
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }

            return false;
        }

        /// <summary>
        /// Reads the folder setting once, so a changed setting takes effect only after Stop and a
        /// new Start.
        /// </summary>
        private void ScanFolder()
        {
            try
            {
                string folder = GetPaperOutputFolder();

                while (!_shouldStop)
                {
                    // An error in one pass, such as the folder vanishing, is logged and the loop
                    // carries on after the usual pause.
                    try
                    {
                        foreach (var file in Directory.GetFiles(folder))
                        {
                            ProcessOneFile(folder, Path.GetFileName(file));
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
                    }

                    // Pause between passes; because of it, the Join in Stop can wait up to this
                    // long plus one full pass.
                    System.Threading.Thread.Sleep(2000);
                }
                _workerThread.Abort();
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// Handles one file end to end and logs and swallows every failure, so the scan loop moves
        /// on to the next file.
        /// </summary>
        private void ProcessOneFile(string path, string filename)
        {
            try
            {
                if (IgnoreFile(filename))
                {
                    return;
                }

                logger.Error("拷贝文件前:" + filename);
                string filePath = path + System.IO.Path.DirectorySeparatorChar + filename;
                int tryCount = 1;
                string content = null;
                // Up to ten reads, with a pause after each failure that grows from 100 ms to 1000
                // ms, about 5.5 seconds in all before giving up.
                while (tryCount <= 10)  // 某个客户机上读取文件出现问题，采用循环方式读取
                {
                    try
                    {
                        content = File.ReadAllText(filePath, System.Text.Encoding.GetEncoding("GBK"));
                        break;
                    }
                    catch (Exception e)
                    {
                        logger.Error("再试一次" + "Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
                        System.Threading.Thread.Sleep(100 * tryCount);
                    }
                    finally
                    {
                        tryCount++;
                    }
                }
                // Every read failed; the file stays in the folder, so the next pass tries it
                // again.
                if (null == content)
                {
                    logger.Error("读取文件失败:" + filePath);
                    return;
                }

                // The file is moved, not copied, out of the watched folder before parsing, so a
                // later parse or send failure does not cause it to be read again.
                string targetFile = CopyToBak(path, filename);
                // An empty string returned from the outer catch in CopyToBak also lands here,
                // because File.Exists is false for it; the source file then stays in place for the
                // next pass.
                if (targetFile == null || !File.Exists(targetFile))
                {
                    logger.Error("文件拷贝失败：" + targetFile);
                    return;
                }
                logger.Info("拷贝文件后:" + filename);


                logger.Info("解析文件前:" + filename);
                var invoiceResult = _taxResultParser.DoParser(content);
                logger.Info("解析文件后:" + filename);

                // Three outcomes: a parsed result the subclass deems successful; a failed result
                // that still carries a request serial (Fpqqlsh) to update; or nothing usable,
                // which is only logged with the raw content. A null parse result, for example,
                // skips both branches and goes to the log.
                if (invoiceResult != null && IsSuccess(invoiceResult))
                {
                    logger.Info("成功:" + filename);
                    ProcessWhenSuccess(invoiceResult, content);
                }
                else if (!string.IsNullOrEmpty(invoiceResult?.Fpqqlsh))
                {
                    logger.Info("失败:" + filename);
                    ProcessWhenFailed(invoiceResult, content);
                }
                else
                {
                    logger.Error("税控返回文件未解析出返回码" + content);
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// 将执行结果文件拷贝到手动执行税控客户端目录，而且只留存一份执行结果
        /// </summary>
        /// <param name="path"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        private string CopyToBak(string path, string filename)
        {
            try
            {
                // The backup folder sits beside the watched one and takes its name with "_bak"
                // appended, so a folder named out gives out_bak.
                var targetPath = path + "_bak";
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }

                int tryCount = 0;
                bool moved = false;
                var sourceFile = path + Path.DirectorySeparatorChar + filename;
                var targetFile = targetPath + Path.DirectorySeparatorChar + filename;

                // Four tries 10 ms apart, catching only IOException, such as a file still held
                // open by its writer; other errors fall to the outer catch.
                while (tryCount < 4) //有时文件被占用，会导致问题
                {
                    try
                    {
                        if (File.Exists(targetFile)) //要换成另外一个方法拷贝，否则会报已存在错误
                        {
                            logger.Info("目标文件已经存在：" + targetFile);
                            // File.Replace puts the new file in place and keeps the previous one
                            // as a .bak file next to it, so the target name always holds the
                            // latest result.
                            File.Replace(sourceFile, targetFile, targetFile + ".bak", true);
                        }
                        else
                        {
                            File.Move(sourceFile, targetFile);
                        }
                        moved = true;
                        break;
                    }
                    catch (IOException e)
                    {
                        logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
                        System.Threading.Thread.Sleep(10);
                    }
                    finally
                    {
                        tryCount++;
                    }
                }

                // Null is returned when every try failed; the caller checks it and File.Exists
                // before it goes on.
                return moved ? targetFile : null;
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }

            // Reached only after an exception outside the retry loop.
            return string.Empty;
        }

        /// <summary>
        /// 根据发票申请失败而做相应的处理
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        private void ProcessWhenFailed(TaxMechResult taxMechResult, string content)
        {
            // The return message is sent before the local apply record is marked Fail, and a send
            // error is logged inside DoSendReturnMessage, so the database update still runs.
            try
            {
                logger.Error("上传服务器。");
                DoSendReturnMessage(taxMechResult, content);
                var invoiceApply = new InvoiceApply
                {
                    Fpqqlsh = taxMechResult.Fpqqlsh,
                    Status = InvoiceApplyEnum.Fail.ToString(),
                    ErrorMsg = taxMechResult.Returnmsg,
                    Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                Db.GetInstance().UpdateInvoiceApply(invoiceApply);
                logger.Info("更新发票申请：" + invoiceApply.Fpqqlsh);
                NoticeEventClass.RefreshInvoice(); //还需要调用来刷新界面
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// 根据开票成功后进行的处理
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        private void ProcessWhenSuccess(TaxMechResult taxMechResult, string content)
        {
            try
            {
                logger.Error("上传服务器。");
                // Unlike the failure path, the local record moves to history before the message is
                // sent; a database exception here is caught below and skips both the send and the
                // screen refresh.
                UpdateLocalDb(taxMechResult, content, out var his);
                logger.Info("回传开票结果至服务器。流水号：" + taxMechResult.Fpqqlsh);
                DoSendReturnMessage(taxMechResult, content);
                logger.Info("更新界面前。流水号：" + taxMechResult.Fpqqlsh);
                NoticeEventClass.RefreshInvoice();
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// 开具蓝字发票时的处理逻辑
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <param name="his"></param>
        /// <returns></returns>
        private bool UpdateLocalDb(TaxMechResult taxMechResult, string content, out InvoiceHis his)
        {
            // With no pending apply for this serial, nothing is moved and the history record with
            // the same serial is loaded instead; both paths return true.
            var apply = Db.GetInstance().GetInvoiceApplyByFpqqlsh(taxMechResult.Fpqqlsh);
            if (apply == null)
            {
                logger.Info("发票请求流水号:" + taxMechResult.Fpqqlsh + "不存在");
                his = Db.GetInstance().GetInvoiceHisByFpqqlsh(taxMechResult.Fpqqlsh);
                return true;
            }
            his = BuildInvoiceHis(taxMechResult, content, apply); //蓝字发票与冲红发票处理方式不一样
            logger.Info("开票成功移动数据值开票历史：" + apply.Fpqqlsh);
            Db.GetInstance().MoveApplyToHis(apply, his);
            logger.Info("结束开票成功移动数据值开票历史：" + apply.Fpqqlsh);
            return true;
        }

        /// <summary>
        /// Send errors are logged and swallowed, so callers carry on whether or not the message
        /// went out.
        /// </summary>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, string content)
        {
            try
            {
                var context = GetContext();
                var invoiceReturnResult = BuildInvoiceReturnResult(taxMechResult, content); //蓝字发票与冲红发票回传消息的内容不一样
                var data = new MqMessage<InvoiceReturnResult>
                {
                    Data = invoiceReturnResult,
                    Context = context
                };
                // The request serial also goes into a header dictionary under fpqqlsh, alongside
                // the message body.
                MqHelper.GetInstance().SendReturnMessage(data, new Dictionary<string, object>() { { "fpqqlsh", taxMechResult.Fpqqlsh } });
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// Each call creates a new Guid Id, so every return message carries a fresh context Id; the
        /// other fields are read from the app configuration at send time.
        /// </summary>
        private static Context GetContext()
        {
            return new Context
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode,
                Type = ContextEnum.Invoice.ToString()
            };
        }

        /// <summary>
        /// Sets the flag and blocks until the worker thread exits, which can take a full pass plus
        /// the two-second pause; before Start the thread is null and only the flag is set.
        /// </summary>
        public bool Stop()
        {
            try
            {
                _shouldStop = true;
                if (_workerThread != null)
                {
                    _workerThread.Join();
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }

            return false;
        }

        #endregion

        #region IDisposeable

        /// <summary>
        /// Disposing stops the worker in the same way as Stop.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        #endregion

        public bool StopWhenWindowClosed()
        {
            return this.Stop();
        }

    }
}
