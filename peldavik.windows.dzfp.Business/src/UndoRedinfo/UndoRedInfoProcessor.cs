/*
 * Cancels a red-info form on the tax device and reports the outcome. UndoRedinfoData records the
 * request in the history table as queued, calls CancelXXB with the form number, and routes the
 * result to ProcessWhenSuccess or ProcessWhenFailed. Both of those send an UndoRedInfo result over
 * the MQ, then update the same history row to its final status and refresh the UI with a pop-up.
 * Send errors are logged and swallowed, so the history status is updated even when the message
 * cannot be sent.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Xml;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.TaxDevice;
using Hxzt;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;

namespace peldavik.windows.dzfp.Business.UndoRedinfo
{
    public class UndoRedInfoProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public bool UndoRedinfoData(UndoRedInfoEntity apply)
        {


            logger.Info("撤销红字信息表。流水号：{0}；信息表编号[{1}]]。", apply.Fpqqlsh, apply.resBillNo);
            NoticeEventClass.ShowPopMsg("收到撤销红字信息表请求：流水号：" + apply.Fpqqlsh + "；信息表编号[" + apply.resBillNo + "]", "新消息");
            // The history row is keyed by flow number. The form number fills both Fpdm and Fphm,
            // and Fpjz "1" and Fplx "401" are fixed. Ts uses yyyy-MM-dd HH:mm:ss, while Kprq uses
            // the compact yyyyMMddHHmmss form.
            var data = new Contract.Models.InvoiceHis()
            {
                Fpqqlsh = apply.Fpqqlsh,
                Status = Contract.Enums.InvoiceHisEnum.InqueueUndoRedInfo.ToString(),
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Kprq = DateTime.Now.ToString("yyyyMMddHHmmss"),
                Fpdm = apply.resBillNo,
                Fphm = apply.resBillNo,
                Fpjz = "1",
                Fplx = "401",
            };
            Db.GetInstance().UpdateRedInfoUpload(data);
            NoticeEventClass.RefreshInvoice();


            // 设备名称
            var deviceName = YYDeviceInfo.GetDeviceName();
            AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice();
            // With no device, the failure is reported without attempting the cancel. Code "9999"
            // marks failure here and in the catch below, and "0000" marks success.
            if (device == null)
            {
                var kpresult = new InvalidInvoiceResult()
                {
                    Fpqqlsh = apply.Fpqqlsh,
                    Code = "9999",
                    Msg = "税控盘连接失败",
                    FpDm = apply.resBillNo,
                    FpHm = apply.resBillNo
                };
                ProcessWhenFailed(kpresult);
                return false;    
            }
            try
            {
                // An exception from the cancel lands in the catch and is reported with its
                // message. An exception thrown inside ProcessWhenSuccess lands there too, so a
                // success message can be followed by a failure report.
                device.CancelXXB(apply.resBillNo);
                var kpresult = new InvalidInvoiceResult()
                {
                    Fpqqlsh = apply.Fpqqlsh,
                    Code = "0000",
                    Msg = "撤销红字信息表成功",
                    FpDm = apply.resBillNo,
                    FpHm = apply.resBillNo
                };
                ProcessWhenSuccess(kpresult);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"UndoRedinfoData ex:{ex.Message},stacktrace:{ex.StackTrace},inner:{ex.InnerException}");
                var kpresult = new InvalidInvoiceResult()
                {
                    Fpqqlsh = apply.Fpqqlsh,
                    Code = "9999",
                    Msg = ex.Message,
                    FpDm = apply.resBillNo,
                    FpHm = apply.resBillNo
                };
                ProcessWhenFailed(kpresult);
                return false;   
            }
        }


        /// <summary>
        /// The outgoing TaxMechResult takes the form number (FpDm) as its Fpqqlsh, so the MQ
        /// context Id and header carry the form number, while the history update below uses the
        /// request's flow number.
        /// </summary>
        protected void ProcessWhenSuccess(InvalidInvoiceResult result)
        {
            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.FpDm, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(taxMechResult, InvoiceReturnResultEnum.UndoRedInfo);

            var data = new Contract.Models.InvoiceHis()
            {
                Fpqqlsh = result.Fpqqlsh,
                Status = Contract.Enums.InvoiceHisEnum.FinishedUndoRedInfo.ToString(),
                ErrorMsg = result.Msg,
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The message is sent before the history row moves to FinishedUndoRedInfo; on success
            // the result message is still stored as ErrorMsg.
            Db.GetInstance().UpdateRedInfoUpload(data);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("撤销红字信息表成功", "提示");
        }
        /// <summary>
        /// Mirrors ProcessWhenSuccess but sets status UndoRedInfoFailed, and the pop-up appends the
        /// failure message.
        /// </summary>
        protected void ProcessWhenFailed(InvalidInvoiceResult result)
        {
            logger.Info("上传服务器。");
            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.FpDm, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(taxMechResult, InvoiceReturnResultEnum.UndoRedInfo);

            var data = new Contract.Models.InvoiceHis()
            {
                Fpqqlsh = result.Fpqqlsh,
                Status = Contract.Enums.InvoiceHisEnum.UndoRedInfoFailed.ToString(),
                ErrorMsg = result.Msg,
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            Db.GetInstance().UpdateRedInfoUpload(data);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("撤销红字信息表失败，" + result.Msg, "提示");
        }
        /// <summary>
        /// Builds the MQ context from app settings. The Id is the given number rather than a fresh
        /// GUID, and Type is the result enum's name, such as UndoRedInfo.
        /// </summary>
        private static Contract.Models.Context GetContext(InvoiceReturnResultEnum contextEnum, string lsh)
        {
            return new Contract.Models.Context
            {
                Id = lsh,
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode,
                Type = contextEnum.ToString()
            };
        }
        /// <summary>
        /// Sends the result with empty content and the number as the fpqqlsh header. Any exception
        /// is logged and swallowed, so callers go on to the history update.
        /// </summary>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, InvoiceReturnResultEnum invoiceReturnResult)
        {
            try
            {
                var tmpContext = GetContext(invoiceReturnResult, taxMechResult.Fpqqlsh);
                var result = BuildInvoiceReturnResult(taxMechResult, "", invoiceReturnResult);
                var mqMsg = new MqMessage<InvoiceReturnResult> 
                { 
                    Data = result, 
                    Context = tmpContext
                };
                var dic = new Dictionary<string, object> { { "fpqqlsh", taxMechResult.Fpqqlsh } };
                MqHelper.GetInstance().SendReturnMessage(mqMsg
                    , dic);

            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + System.Environment.NewLine + "StackTrace: " + ex.StackTrace + System.Environment.NewLine + "InnerException: " + ex.InnerException);

            }
        }

        /// <summary>
        /// Copies the code and message from the device result and names the result type with the
        /// enum's string.
        /// </summary>
        protected InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content, InvoiceReturnResultEnum invoiceReturnResult)
        {
            return new InvoiceReturnResult
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = invoiceReturnResult.ToString()
            };
        }
        /// <summary>
        /// Builds an XML reply with root FPXT, whose OUTPUT holds CODE, MESS and a
        /// DATA/RedInvReqBill block. Only XxbLsh gets a value, while ResBillNo, StatusDM and
        /// StatusMC are left empty. For example, ("L1", "0000", "ok") gives CODE 0000, MESS ok and
        /// XxbLsh L1. InnerText escapes markup characters, and the method returns null if building
        /// fails.
        /// </summary>
        protected string CreateContent(string fpqqlsh, string returncode, string msg)
        {
            try
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement("FPXT");
                doc.AppendChild(root);
                var resultNode = doc.CreateElement("OUTPUT");
                root.AppendChild(resultNode);
                var codeNode = doc.CreateElement("CODE");
                codeNode.InnerText = returncode;
                resultNode.AppendChild(codeNode);
                var msgNode = doc.CreateElement("MESS");
                msgNode.InnerText = msg;
                resultNode.AppendChild(msgNode);
                var dataNode = doc.CreateElement("DATA");
                resultNode.AppendChild(dataNode);
                var dzfpNode = doc.CreateElement("RedInvReqBill");
                dataNode.AppendChild(dzfpNode);
                var lshNode = doc.CreateElement("XxbLsh");
                lshNode.InnerText = fpqqlsh;
                dzfpNode.AppendChild(lshNode);
                var dmNode = doc.CreateElement("ResBillNo");
                dmNode.InnerText = "";
                dzfpNode.AppendChild(dmNode);
                var StatusDM = doc.CreateElement("StatusDM");
                StatusDM.InnerText = "";
                dzfpNode.AppendChild(StatusDM);
                var StatusMC = doc.CreateElement("StatusMC");
                StatusMC.InnerText = "";
                dzfpNode.AppendChild(StatusMC);
               
                return doc.OuterXml;

            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + System.Environment.NewLine + "StackTrace: " + ex.StackTrace + System.Environment.NewLine + "InnerException: " + ex.InnerException);

            }
            return null;
        }
    }
}
