/*
 * Handles what follows an invoice issue: it records the result locally, reports it to the server
 * over the message queue and notifies the UI. AbstractResultHelper fixes the order of those steps.
 * Its subclasses supply the two parts that vary by invoice kind: the history record built on
 * success and the return payload for the server. EInvoiceResultHelper covers electronic invoices
 * and PInvoiceResultHelper covers paper ones. MotorInvoiceResultHelper reuses the paper history
 * record but labels its payload MoPrint. All of them share the base class's equipment code and
 * Context.
 */
using NLog;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common;
using GalaSoft.MvvmLight.Messaging;

namespace peldavik.windows.dzfp.Business.Helper
{
    public abstract class AbstractResultHelper : IResultHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 设备号
        /// </summary>
        private string _EquipmentCode = "";

        /// <summary>
        /// An empty string falls back to the configured EquipmentCode. A null argument stays null.
        /// </summary>
        public AbstractResultHelper(string EquipmentCode = "")
        {
            _EquipmentCode = EquipmentCode;
            if (_EquipmentCode == "")
            {
                _EquipmentCode = peldavik.windows.dzfp.Common.Helpers.AppConfigHelper.GetInstance().Setting.EquipmentCode;
            }
        }
        #region Public Methods
        /// <summary>
        /// 开票成功回调方法
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        public void ProcessWhenSuccess(TaxMechResult taxMechResult, string content)
        {
            // Every step sits in one try block. If the local update throws, the server is not told
            // and the UI is not refreshed; only the error log records it.
            try
            {
                // 更新本地数据库数据
                logger.Info("开票成功，开始上传服务器。");
                InvoiceHis his;
                // This runs before the send, so the server hears of the success only after the
                // apply row has been moved to history, or found missing.
                UpdateLocalDb(taxMechResult, content, out his);

                logger.Info("回传开票结果至服务器。流水号：" + taxMechResult.Fpqqlsh);
                // 上传服务器 MQ Message 方式
                DoSendReturnMessage(taxMechResult, content);
                logger.Info("更新界面前。流水号：" + taxMechResult.Fpqqlsh);

                // The popup and refresh still run when the send failed, because
                // DoSendReturnMessage catches its own errors.
                NoticeEventClass.ShowPopMsg("开票成功" , "提示");
                NoticeEventClass.RefreshInvoice();
            }
            catch (Exception ex)
            {
                logger.Error("Message: "+ex.Message+" StackTrace: "+ex.StackTrace+" InnerException: "+ex.InnerException);
            }
        }

        /// <summary>
        /// 开票失败回调方法
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        public void ProcessWhenFailed(TaxMechResult taxMechResult, string content)
        {
            try
            {
                logger.Error("开票失败，将开票结果上传税务云服务器。" + content);
                // On failure the server is told first and the local row is updated afterwards. A
                // send error is swallowed, so the row is still marked failed.
                DoSendReturnMessage(taxMechResult, content);

                // Only Fpqqlsh, Status, ErrorMsg and Ts are set on the object handed to
                // UpdateInvoiceApply.
                InvoiceApply NewInvoiceApply = new InvoiceApply();
                NewInvoiceApply.Fpqqlsh = taxMechResult.Fpqqlsh;
                NewInvoiceApply.Status = InvoiceApplyEnum.Fail.ToString();

                var db = Db.GetInstance();

                NewInvoiceApply.ErrorMsg = taxMechResult.Returnmsg;
                // HH is 24-hour time, so a local time of 2:05:09 PM is written as 14:05:09.
                NewInvoiceApply.Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                db.UpdateInvoiceApply(NewInvoiceApply);
                logger.Info("更新发票申请：" + NewInvoiceApply.Fpqqlsh);

                NoticeEventClass.ShowPopMsg("开票失败，流水号:" + NewInvoiceApply.Fpqqlsh, "提示");

                // This goes through the MVVM Light messenger: an empty string message under the
                // token "NaviToFail". Only recipients registered for string messages with that
                // token receive it.
                Messenger.Default.Send("", "NaviToFail");

                NoticeEventClass.RefreshInvoice();
            }
            catch (Exception ex)
            {
                logger.Error("Message: "+ex.Message + " StackTrace: "+ex.StackTrace + " InnerException: "+ex.InnerException);
            }
        }

        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        /// <returns></returns>
        private bool UpdateLocalDb(TaxMechResult taxMechResult, string content, out InvoiceHis his)
        {

            // Looks up the pending apply by Fpqqlsh. If it is found, the subclass builds the
            // history record and the apply and history go to Db.MoveApplyToHis together. If it is
            // missing, the method logs it and reads any existing history for that serial, which
            // may be null. It returns true on both paths, so failures only show up as exceptions.
            var db = Db.GetInstance();
            InvoiceApply invoiceApply;
            invoiceApply = db.GetInvoiceApplyByFpqqlsh(taxMechResult.Fpqqlsh);
            if (invoiceApply == null)
            {
                logger.Info("发票请求流水号:" + taxMechResult.Fpqqlsh + "不存在");
                his = db.GetInvoiceHisByFpqqlsh(taxMechResult.Fpqqlsh);
                return true;
            }

            // BuildInvoiceHis is reached only with a non-null apply, so overrides read apply's
            // fields without a check.
            his = BuildInvoiceHis(taxMechResult, content, invoiceApply);
            logger.Info("开票成功移动数据值开票历史：" + invoiceApply.Fpqqlsh);
            db.MoveApplyToHis(invoiceApply, his);
            logger.Info("结束开票成功移动数据值开票历史：" + invoiceApply.Fpqqlsh);
            return true;
        }

        /// <summary>
        /// 回传服务器 MQ Message 方式
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, string content)
        {
            // Send errors are logged and swallowed, so the callers carry on with their database
            // and UI steps.
            try
            {
                Context context = GetContext();
                InvoiceReturnResult result = BuildInvoiceReturnResult(taxMechResult, content);
                MqMessage<InvoiceReturnResult> mqMessage = new MqMessage<InvoiceReturnResult>
                {
                    Data = result,
                    Context = context
                };
                // The fpqqlsh header carries the same serial number used for the local database
                // lookups.
                MqHelper.GetInstance().SendReturnMessage<InvoiceReturnResult>(
                    mqMessage, new Dictionary<string, Object> { { "fpqqlsh", taxMechResult.Fpqqlsh } });
            }
            catch (Exception ex)
            {
                logger.Error("Message: "+ex.Message + " StackTrace: "+ex.StackTrace + " InnerException: "+ex.InnerException);
            }
        }

        /// <summary>
        /// 构建发票历史对象
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        /// <returns></returns>
        protected internal abstract InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply);

        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult">开票结果</param>
        /// <param name="content">主数据内容</param>
        /// <returns></returns>
        protected internal abstract InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content);

        /// <summary>
        /// 组装Context
        /// </summary>
        /// <returns></returns>
        private Context GetContext()
        {
            // Type is InvoiceReturnResult for every subclass. The invoice kind is told apart only
            // by the InvoiceType inside Data.
            Context context = new Context
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = _EquipmentCode,
                Type = ContextEnum.InvoiceReturnResult.ToString()
            };
            return context;
        }
        #endregion Public Methods

    }

    /// <summary>
    /// 增值税电子发票结果回调
    /// </summary>
    public class EInvoiceResultHelper : AbstractResultHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public EInvoiceResultHelper(string EquipmentCode = "") : base(EquipmentCode)
        {

        }
        /// <summary>
        /// 构建发票历史对象
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected internal override InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply)
        {
            // Electronic history is saved with the layout-file-generation status, not the
            // completed status the paper helper writes. Fpjz ends up as apply.Fpjz, because that
            // assignment comes after the Common.Dzfp one.
            var invoiceHis = new InvoiceHis();
            invoiceHis.Fpqqlsh = taxMechResult.Fpqqlsh;//发票请求流水号
            invoiceHis.Fpdm = taxMechResult.FpDm;//发票代码
            invoiceHis.Fphm = taxMechResult.FpHm;//发票号码
            invoiceHis.Kprq = taxMechResult.Kprq;//开票日期
            invoiceHis.Data = content;//请求内容
            invoiceHis.Fpjz = peldavik.windows.dzfp.Common.Common.Dzfp;//单张票
            invoiceHis.Status = InvoiceHisEnum.正在生成版式文件.ToString();//状态 开票成功，正在生成版式文件
            invoiceHis.ErrorMsg = taxMechResult.Returnmsg;//错误信息
            invoiceHis.Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//时间戳
            invoiceHis.Fpjz = apply.Fpjz;
            // Fplx is stored as text through ToString.
            invoiceHis.Fplx = apply.Fplx.ToString();

            return invoiceHis;
        }

        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected internal override InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            // If building throws, it logs and returns null, and DoSendReturnMessage then builds an
            // MqMessage with null Data.
            try
            {
                InvoiceReturnResult invoiceReturnResult = new InvoiceReturnResult()
                {
                    Code = taxMechResult.Returncode,
                    Msg = taxMechResult.Returnmsg,
                    Content = content,
                    InvoiceType = InvoiceReturnResultEnum.EInvoice.ToString()
                };
                return invoiceReturnResult;
            }
            catch (Exception ex)
            {
                logger.Error("Message: "+ex.Message+" StackTrace: "+ex.StackTrace+" InnerException: "+ex.InnerException);
            }
            return null;
        }
    }

    /// <summary>
    /// 机动车发票结果回调
    /// </summary>
    class MotorInvoiceResultHelper : PInvoiceResultHelper
    {
        public MotorInvoiceResultHelper(string EquipmentCode = "") : base(EquipmentCode)
        {

        }
        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected internal override InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            // Motor vehicle invoices inherit the paper BuildInvoiceHis, so they are stored as
            // completed. Only the payload type differs: MoPrint.
            return new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = InvoiceReturnResultEnum.MoPrint.ToString()
            };
        }
    }

    /// <summary>
    /// 纸质发票结果回调
    /// </summary>
    class PInvoiceResultHelper : AbstractResultHelper
    {
        public PInvoiceResultHelper(string EquipmentCode = "") : base(EquipmentCode)
        {

        }
        /// <summary>
        /// 构建发票历史对象
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected internal override InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply)
        {
            // Paper history is marked complete as soon as issuing succeeds; Fpjz and Fplx are
            // copied from the apply.
            var invoiceHis = new InvoiceHis
            {
                Fpqqlsh = taxMechResult.Fpqqlsh,//发票请求流水号
                Fpdm = taxMechResult.FpDm,//发票代码
                Fphm = taxMechResult.FpHm,//发票号码
                Kprq = taxMechResult.Kprq,//开票日期
                Data = content,//请求内容
                Status = InvoiceHisEnum.开票完成.ToString(),//状态 开票完成
                ErrorMsg = taxMechResult.Returnmsg,//错误信息
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),//时间戳
                Fpjz = apply.Fpjz,
                Fplx = apply.Fplx.ToString()
            };

            return invoiceHis;
        }

        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected internal override InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            // Paper results are labeled PrintTicket for the server.
            return new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = InvoiceReturnResultEnum.PrintTicket.ToString()
            };
        }
    }
}
