/*
 * Asks the tax device for the next invoice code and number of one invoice type and reports the
 * reading to the server over the message queue. GetCurFpInfoFun reads the device under a
 * process-wide lock and builds a GetCurFpInfoResult. It hands that result to ProcessWhenSuccess,
 * or to ProcessWhenFailed when something throws. Both turn it into a TaxMechResult and go through
 * DoSendReturnMessage, which pairs a fresh Context from GetContext with the payload from
 * BuildInvoiceReturnResult. The equipment code fixed in the constructor is stamped on every
 * outgoing message.
 */
using NLog;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using Newtonsoft.Json;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.GetCurFpInfo
{
    public class GetCurFpInfoProcessor : IGetCurFpInfoProcessor
    {
        /// <summary>
        /// The number is cast straight to FPLX. If GetTaxDevice returns null, this call throws a
        /// NullReferenceException, which GetCurFpInfoFun's catch turns into a failure reply.
        /// </summary>
        public static CurrentFPDMHM GetCurrentFPDMHM(Int32 fplx)
        {
            return AbstractTaxDevice.GetTaxDevice().GetCurFpInfo((FPLX)fplx);
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 同步锁
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// 设备号
        /// </summary>
        private string _EquipmentCode = "";

        /// <summary>
        /// An empty string falls back to the configured EquipmentCode. A null argument is kept as
        /// null, since only "" is compared.
        /// </summary>
        public GetCurFpInfoProcessor(string EquipmentCode = "")
        {
            _EquipmentCode = EquipmentCode;
            if (_EquipmentCode == "")
            {
                _EquipmentCode = peldavik.windows.dzfp.Common.Helpers.AppConfigHelper.GetInstance().Setting.EquipmentCode;
            }
        }

        /// <summary>
        /// 读取下张发票号码代码
        /// </summary>
        /// <param name="apply"></param>
        /// <returns></returns>
        public Boolean GetCurFpInfoFun(GetCurFpInfoParam apply)
        {
            logger.Info(Contract.Enums.Fplx.GetNameOfFplx(apply.fplx) + "查询");
            // The lock object is static, so calls through GetCurFpInfoFun from every instance run
            // one at a time.
            lock (_lock)
            {
                try
                {
                    var Setting = AppConfigHelper.GetInstance().Setting;
                    // The reply starts from the caller's nsrsbh, orgId and fplx. fpdm and fphm are
                    // filled in only when the device returns both.
                    GetCurFpInfoParam getCurFpInfoParam = new GetCurFpInfoParam();
                    getCurFpInfoParam.nsrsbh = apply.nsrsbh;
                    getCurFpInfoParam.orgId = apply.orgId;
                    getCurFpInfoParam.fplx = apply.fplx;

                    #region 开票号代码
                    // If apply.fplx cannot be converted to an integer, Convert throws and the
                    // catch reports the exception text with code 9999.
                    CurrentFPDMHM currentFPDMHM = GetCurrentFPDMHM(Convert.ToInt32(apply.fplx));
                    // Both values must be non-empty. A reading with only one of them is treated
                    // like no reading and falls through to the 9999 branch below.
                    if (!String.IsNullOrEmpty(currentFPDMHM.InvTypeCode) && !String.IsNullOrEmpty(currentFPDMHM.InvNum))
                    {
                        getCurFpInfoParam.fpdm = currentFPDMHM.InvTypeCode;
                        getCurFpInfoParam.fphm = currentFPDMHM.InvNum;
                        var CurFpInfoResult = new GetCurFpInfoResult
                        {
                            Code = "0000",
                            Msg = Contract.Enums.Fplx.GetNameOfFplx(apply.fplx) + "查询号码代码成功",
                            CurFpInfoParam = getCurFpInfoParam
                        };

                        //3.返回结果
                        ProcessWhenSuccess(CurFpInfoResult);
                    }
                    #endregion

                    // This check runs after the branch above. When that branch filled fpdm and
                    // fphm, it only logs here; otherwise it sends code 9999. So a normal pass
                    // sends one message, 0000 or 9999, and both go through ProcessWhenSuccess.
                    if (String.IsNullOrEmpty(getCurFpInfoParam.fpdm) || String.IsNullOrEmpty(getCurFpInfoParam.fphm))
                    {
                        var CurFpInfoResult = new GetCurFpInfoResult
                        {
                            Code = "9999",
                            Msg = "查询到的号码代码为空",
                            CurFpInfoParam = getCurFpInfoParam
                        };

                        //3.返回结果
                        ProcessWhenSuccess(CurFpInfoResult);
                    }
                    else
                    {
                        logger.Info("GetCurFpInfoFun:fplx " + apply.fplx + JsonConvert.SerializeObject(getCurFpInfoParam));
                    }
                    // True means the query ran without throwing, even when the device returned no
                    // code or number.
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Info("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                    // The failure reply rebuilds the parameter from the request, so it carries no
                    // fpdm or fphm.
                    GetCurFpInfoParam getCurFpInfoParam = new GetCurFpInfoParam();
                    getCurFpInfoParam.nsrsbh = apply.nsrsbh;
                    getCurFpInfoParam.orgId = apply.orgId;
                    getCurFpInfoParam.fplx = apply.fplx;
                    var CurFpInfoResult = new GetCurFpInfoResult
                    {
                        Code = "9999",
                        Msg = ex.Message,
                        CurFpInfoParam = getCurFpInfoParam
                    };
                    //3.返回结果
                    ProcessWhenFailed(CurFpInfoResult);
                    // False only when something in the try block threw. The failure result has
                    // already gone to ProcessWhenFailed.
                    return false;
                }
            }
        }

        /// <summary>
        /// 读取下张发票号码代码成功
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        protected void ProcessWhenSuccess(GetCurFpInfoResult result)
        {
            // 上传服务器 MQ Message 方式

            TaxMechResult taxMechResult = new TaxMechResult();
            taxMechResult.Returncode = result.Code;
            taxMechResult.Returnmsg = result.Msg;
            // Only CurFpInfoParam is serialized as the content; Code and Msg travel separately in
            // the TaxMechResult.
            DoSendReturnMessage(taxMechResult, JsonConvert.SerializeObject(result.CurFpInfoParam));
            logger.Info("上传下张发票号码代码查询结果：" + JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// 读取下张发票号码代码失败回调方法
        /// </summary>
        /// <param name="result"></param>
        protected void ProcessWhenFailed(GetCurFpInfoResult result)
        {
            logger.Info("读取下张发票号码代码失败，上传信息到服务器。");
            TaxMechResult taxMechResult = new TaxMechResult();
            taxMechResult.Returncode = result.Code;
            taxMechResult.Returnmsg = result.Msg;
            DoSendReturnMessage(taxMechResult, JsonConvert.SerializeObject(result.CurFpInfoParam));
            logger.Info("失败信息：" + JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// 回传服务器 MQ Message 方式
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, string content)
        {
            // Send errors are logged and swallowed, so neither the callers nor GetCurFpInfoFun's
            // return value reflect them.
            try
            {
                Context context = GetContext();
                InvoiceReturnResult result = BuildInvoiceReturnResult(taxMechResult, content);
                MqMessage<InvoiceReturnResult> mqMessage = new MqMessage<InvoiceReturnResult>
                {
                    Data = result,
                    Context = context
                };
                // The fpqqlsh header takes taxMechResult.Fpqqlsh, which nothing in this class
                // assigns.
                MqHelper.GetInstance().SendReturnMessage<InvoiceReturnResult>(
                    mqMessage, new Dictionary<string, Object> { { "fpqqlsh", taxMechResult.Fpqqlsh } });
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// 组装Context
        /// </summary>
        /// <returns></returns>
        private Context GetContext()
        {
            // Each message gets a new GUID. Corpid and Nsrsbh are read from the config at send
            // time, not from the request, and Type marks the message as a GetCurFpInfo reply.
            Context context = new Context
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = _EquipmentCode,
                Type = ContextEnum.GetCurFpInfo.ToString()
            };
            return context;
        }

        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            // InvoiceType is GetCurFpInfo whatever invoice type was queried; the queried type is
            // only inside Content.
            InvoiceReturnResult invoiceReturnResult = new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = InvoiceReturnResultEnum.GetCurFpInfo.ToString()
            };
            return invoiceReturnResult;
        }
    }
}
