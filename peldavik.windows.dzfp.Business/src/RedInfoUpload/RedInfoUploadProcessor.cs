/*
 * Handles red-letter information table requests for the tax device: uploading a table from an
 * InvoiceApply, downloading a buyer's table by its number, and downloading tables over a date
 * range. Each public entry point first backs up the request to a file under the personal folder.
 * It then records progress in the invoice history table through Db and calls the device returned
 * by AbstractTaxDevice.GetTaxDevice. It ends in one of the ProcessWhen… methods. Those build a
 * TaxMechResult, send it over MQ through DoSendReturnMessage, and, for uploads and number-based
 * downloads, update the history row's status; then they refresh the invoice view and show a
 * pop-up. Before uploading, the device is asked for a matching successful table, so a repeated
 * request reuses that table instead of uploading again.
 */
using NLog;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.TaxDevice;
using peldavik.windows.dzfp.Common.Helpers;
using System;
using System.Xml;
using peldavik.windows.dzfp.Common;
using static peldavik.windows.dzfp.Common.NoticeEventClass;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace peldavik.windows.dzfp.Business.RedInfoUpload
{
    /// <summary>
    /// Holds no instance state apart from the static logger, so every call works only from its
    /// arguments, the database singleton and the current tax device.
    /// </summary>
    public class RedInfoUploadProcessor : IRedInfoUploadProcessor
    {
        /// <summary>
        /// Shared by all instances; every catch block in the class writes message, stack trace and
        /// inner exception here.
        /// </summary>
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region 上传信息表

        /// <summary>
        /// 1.解析申请里的上传redifno xml
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="xxblsh"></param>
        private void ParseUploadXXB(string xml, out string fpdm, out string fphm, out string XxbLsh)
        {
            // Parses the incoming upload request; a missing TypeCode, InvNo or XxbLsh node makes
            // SelectSingleNode return null and the InnerText access throw, and RedInfoUpload calls
            // this outside its try block, so such a failure reaches its caller.
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            // A null XmlResolver stops XmlDocument from fetching external DTDs or entities
            // referenced by the input.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            fpdm = doc.SelectSingleNode("FPXT/INPUT/RedInvReqBill/TypeCode").InnerText;
            fphm = doc.SelectSingleNode("FPXT/INPUT/RedInvReqBill/InvNo").InnerText;
            XxbLsh = doc.SelectSingleNode("FPXT/INPUT/RedInvReqBill/XxbLsh").InnerText;
            logger.Info("ReqBillNo: XxbLsh:" + XxbLsh);
        }

        /// <summary>
        /// 2.生成RedInfoXml中的RedBillNo
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="reqbillno"></param>
        /// <returns></returns>
        private string CreateReqBillNo(string xml, string reqbillno)
        {
            // Loads the request and overwrites the ReqBillNo text with the given number; if the
            // node is absent, the InnerText assignment throws rather than adding it.
            // ReplaceReqBillNos does the same job but tolerates a missing node.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
            doc.LoadXml(xml);

            doc.SelectSingleNode("FPXT/INPUT/RedInvReqBill/ReqBillNo").InnerText = reqbillno;
            return doc.OuterXml;
        }

        /// <summary>
        /// 购方下载红字信息表，解析下载信息表
        /// </summary>
        /// <param name="xmlstring"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        private void ParseDownloadReInfoXXB(string xmlstring, out string fpdm, out string fphm)
        {
            // Reads only the first RedInvReqBill under OUTPUT/DATA of a downloaded table; any
            // parse or missing-node failure is logged and both outputs become empty strings, so
            // the history row is then updated with empty Fpdm and Fphm.
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.PreserveWhitespace = false;
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(xmlstring);
                fpdm = xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/TypeCode").InnerText;
                fphm = xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/InvNo").InnerText;

            }
            catch (Exception ex)
            {
                logger.Error(string.Format("ParseDownloadReInfoXXB " + "Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                fpdm = string.Empty;
                fphm = string.Empty;
            }
            
        }

        /// <summary>
        /// 3.给返回的Result组装业务流水号
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="xxblsh"></param>
        /// <param name="returncode"></param>
        /// <param name="msg"></param>
        private void ParseUploadXXBResult(ref string xml, string xxblsh, out string returncode, out string msg, out string returnStatusDM)
        {
            // Any exception in here leaves xml unchanged and sets code "9999", so the caller then
            // treats the upload as failed but still forwards the raw device response.
            try
            {
                logger.Info("返回的xml2" + xml);
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.PreserveWhitespace = false;
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(xml);
                returncode = xmldoc.SelectSingleNode("FPXT/OUTPUT/CODE").InnerText;

                // The request's XxbLsh is added to every response so the receiver can match it to
                // its request, whichever branch runs below.
                XmlElement xxblshElement = xmldoc.CreateElement("XxbLsh");
                xxblshElement.InnerText = xxblsh;
                // A non-"0000" CODE means the device answered with the error layout, which carries
                // only CODE and MESS; the message comes from MESS and the status code stays empty.
                if (returncode != "0000")//上传失败（返回xml结构为M3，需要转化为M1；不然后面解析会报错）
                {
                    msg = xmldoc.SelectSingleNode("FPXT/OUTPUT/MESS").InnerText;
                    returnStatusDM = "";
                    //获取DATA节点 ，如果没有则根据M3标准增加
                    XmlNode dataNode = xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA");
                    // When DATA is absent, a full RedInvReqBill with empty ReqBillNo, YDDK,
                    // DKBDBS, StatusDM, StatusMC and buyer fields is built, so downstream parsing
                    // finds the same nodes as in a success response.
                    if (dataNode == null)
                    {
                        logger.Info("dataNode节点为空");
                        dataNode = xmldoc.CreateElement("DATA");

                        XmlElement redInvNotificationNode = xmldoc.CreateElement("RedInvReqBill");
                        dataNode.AppendChild(redInvNotificationNode);

                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("ReqBillNo"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("YDDK"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("DKBDBS"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("StatusDM"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("StatusMC"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("BuyerName"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("BuyerAdd"));
                        redInvNotificationNode.AppendChild(xmldoc.CreateElement("BuyerBank"));
                        redInvNotificationNode.AppendChild(xxblshElement);

                        xmldoc.SelectSingleNode("FPXT/OUTPUT").AppendChild(dataNode);
                    }
                    else
                    {
                        logger.Info("dataNode节点不为空");
                        // DATA exists here, so RedInvReqBill is assumed to exist under it; if it
                        // does not, SelectSingleNode returns null, the call throws, and the catch
                        // reports "9999".
                        xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill").AppendChild(xxblshElement);
                    }
                  
                }
                else
                {
                    // On "0000" the outcome comes from the table's own status: StatusMC becomes
                    // the message and StatusDM is returned so the caller can require "TZD0000" as
                    // well.
                    msg = xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/StatusMC").InnerText;
                    returnStatusDM = xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/StatusDM").InnerText;
                    xmldoc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill").AppendChild(xxblshElement);
                }
               
                // The xml is replaced only after every edit succeeded; InnerXml of the document is
                // the serialized root element plus any declaration.
                xml = xmldoc.InnerXml;
                logger.Info("ParseUploadXXBResult XML:" + xml);
            }
            catch (Exception ex)
            {
                returncode = "9999";
                msg = "返回的xml解析失败";
                returnStatusDM = "";
                logger.Error(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
            }
        }

        /// <summary>
        /// 4.上传之前检查该信息表是否已上传成功：
        /// 已成功：返回下载到的信息表xml，不再上传；
        /// 未成功或无记录：需要上传
        /// </summary>
        /// <param name="qqlsh"></param>
        /// <param name="xxbxml"></param>
        /// <returns></returns>
        private bool ProcessBeforeUploadXXB(string qqlsh,out string xxbxml)
        {
            // Returns true when the caller must upload, or false with xxbxml set to a table
            // already accepted by the device. A missing history row or an empty ReqBillNo both
            // mean "upload".
            InvoiceHis invhis = Db.GetInstance().GetInvoiceHisByFpqqlsh(qqlsh);
            if (invhis != null)
            {
                // Without a stored ReqBillNo there is nothing to match against device records, so
                // no lookup is made.
                if (string.IsNullOrEmpty(invhis.ReqBillNo))
                {
                    logger.Info($"未记录信息表上传申请编号，信息表流水号为：{qqlsh}，停止修复信息表上传");
                    
                    xxbxml = null;
                    return true;
                }
                var taxdevice = AbstractTaxDevice.GetTaxDevice();
                // IsUploadSucced loads the same history row again and searches the last month of
                // device tables for this ReqBillNo with status "TZD0000".
                FPXT fpub = IsUploadSucced( qqlsh);
                if (fpub != null)
                {
                    string xxbxmlstr = peldavik.windows.dzfp.Common.Helpers.XmlSerializerHelper.SerializeToXml(fpub);
                    XmlDocument xxbxmldoc = new XmlDocument();
                    xxbxmldoc.LoadXml(xxbxmlstr);
                    // IsUploadSucced trims DATA to the single matching table, so ALLCOUNT is
                    // always "1" here; it is appended inside DATA after the serialized tables.
                    XmlNode allcountnode = xxbxmldoc.CreateElement("ALLCOUNT");
                    allcountnode.InnerText = fpub.OUTPUT.DATA.Count().ToString();
                    xxbxmldoc.SelectSingleNode("FPXT/OUTPUT/DATA").AppendChild(allcountnode);
                    string xxncxml = xxbxmldoc.OuterXml;
                    xxbxml = xxncxml;
                    return false;
                }
                else
                {
                    xxbxml = null;
                    return true;
                }
            }
            else
            {
                logger.Info($"未查询到该信息表：{qqlsh}，停止修复信息表上传");
                xxbxml = null;
                return true;
            }
        }

        /// <summary>
        /// 5.替换上传的红字信息表中的reqbillno单号
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="reqbillno"></param>
        /// <returns></returns>
        private static string ReplaceReqBillNos(string xml, string reqbillno)
        {
            // Null or empty input returns null, and a request lacking ReqBillNo is returned
            // untouched, so only an existing node is overwritten with the generated number.
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(xml);

            XmlNode ReqBillNoNode = xmldoc.SelectSingleNode("FPXT/INPUT/RedInvReqBill/ReqBillNo");
            if (ReqBillNoNode == null)
            {
                return xml;
            }
            ReqBillNoNode.InnerText = reqbillno;
            return xmldoc.OuterXml;
        }
        #endregion


        #region 实现接口

        /// <summary>
        /// Returns true when a result was reported (success, device rejection or unsupported
        /// invoice type) and false only when an exception was caught; each path sends exactly one
        /// MQ reply and writes one final history status.
        /// </summary>
        public bool RedInfoUpload(ApplyWithContext<InvoiceApply> capply)
        {
            var context=capply.Context;
            InvoiceApply model = capply.Apply;

            string fpdm, fphm,xxblsh;
            ParseUploadXXB(model.Data, out fpdm, out fphm, out xxblsh);
            try
            {
                BackupInputFile(model);
                logger.Info("上传红字信息表。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", model.Fpqqlsh, fpdm, fphm);
                NoticeEventClass.ShowPopMsg("收到上传红字信息表请求：流水号：" + model.Fpqqlsh + "；发票代码[" + fpdm + "]，发票号码[" + fphm + "]。", "新消息");

                string resultXml = string.Empty;

                string xxbxml;
                // The pre-check decides between a fresh upload and reusing a table the device
                // already accepted; in the reuse case the reused table is parsed below exactly
                // like a device response.
                if (ProcessBeforeUploadXXB(model.Fpqqlsh,out xxbxml))
                {
                    // The request number is the device's SKPBH followed by a 12-digit timestamp of
                    // two digits each for year, month, day, hour, minute and second, so two
                    // uploads on one device within the same second get the same number.
                    string reqbillno = TaxDevice.AbstractTaxDevice.GetTaxDevice().SKPBH + DateTime.Now.ToString("yyMMddHHmmss");
                    InvoiceHis invhis = new InvoiceHis { Fpqqlsh = model.Fpqqlsh, ReqBillNo = reqbillno, Status = InvoiceHisEnum.红字信息表申请中.ToString(), Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Kprq = DateTime.Now.ToString("yyyyMMddHHmmss"), Fpdm = fpdm, Fphm = fphm,Fpjz="1",Fplx="401",JQBH=AbstractTaxDevice.GetTaxDevice().TaxCardSettingId };
                    // The row is saved as in-progress with the new ReqBillNo before the device
                    // call, so a later retry of the same Fpqqlsh can find that number and check
                    // whether the upload actually landed.
                    Db.GetInstance().UpdateRedInfoUpload(invhis);
                    RefreshInvoice.Invoke();
                    FPLX fplx = (FPLX)model.Fplx;
                    logger.Info($"{FPLXExtern.GetName(fplx)}上传红字信息表");
                    // Only these three invoice types are sent to the device; any other type is
                    // reported as failed with "9999", yet the method returns true because the
                    // failure was handled and reported.
                    if (fplx == FPLX.增值税专用发票 || fplx == FPLX.增值税普通发票 || fplx == FPLX.卷式发票)
                    {
                        AbstractTaxDevice taxDevice = AbstractTaxDevice.GetTaxDevice();
                        // The generated number replaces whatever ReqBillNo the caller supplied, so
                        // the uploaded table matches the number stored in the history row.
                        string xxb = ReplaceReqBillNos(model.Data, reqbillno);
                       resultXml = taxDevice.UploadXXB(xxb);
                    }
                    else
                    {
                        InvalidInvoiceResult invalidInvoiceResult = BuildResult(model.Fpqqlsh, "9999", "不支持此发票种类的红字信息表", fpdm, fphm);
                        string returnXml = CreateContent(invalidInvoiceResult.Fpqqlsh, invalidInvoiceResult.Code, invalidInvoiceResult.Msg);
                        ProcessWhenFailed(context, invalidInvoiceResult, returnXml);
                        return true;
                    }
                    

                }
                else
                {
                    resultXml = xxbxml;  
                }

                // These defaults apply when no response text came back: the request is reported as
                // failed with "9999" and "xml为空", and the reply body is built by CreateContent.
                bool returnsign = false;
                string returncode="9999";
                string msg="xml为空";
                string returnStatusDM= "TZD0000";
                if (resultXml != null&&resultXml!="")
                {
                    //需要进行解析
                    ParseUploadXXBResult(ref resultXml, xxblsh,out returncode, out msg,out returnStatusDM);

                    // Success needs both a "0000" code and status "TZD0000"; a "0000" response
                    // with any other StatusDM is reported as failed using StatusMC as the message.
                    if (returncode == "0000"&& returnStatusDM.Equals("TZD0000"))
                    {
                        returnsign = true;
                    }
                   
                }


                if (returnsign)
                {
                    InvalidInvoiceResult result = BuildResult(model.Fpqqlsh, "0000", "专票上传红字信息表成功", fpdm, fphm);

                    ProcessWhenSuccess(context, result, resultXml);
                }
                else
                {
                    InvalidInvoiceResult result = BuildResult(model.Fpqqlsh, returncode, msg, fpdm, fphm);
                    string returnXml = CreateContent(result.Fpqqlsh, result.Code, result.Msg);
                    // A non-empty response is forwarded as-is (with XxbLsh added when parsing
                    // succeeded); only an empty one is replaced by the generated skeleton.
                    ProcessWhenFailed(context, result, string.IsNullOrEmpty(resultXml) ? returnXml : resultXml);

                }
                return true;

            }
            catch (Exception ex)
            {
                // An exception is logged at Info level here, unlike the Error level used
                // elsewhere, and is still reported to MQ and the history table.
                logger.Info(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                InvalidInvoiceResult result = BuildResult(model.Fpqqlsh, "9999", ex.Message, fpdm, fphm);
                string returnXml = CreateContent(result.Fpqqlsh, result.Code, result.Msg);
                ProcessWhenFailed(context, result, returnXml);

                return false;

            }
        }

        /// <summary>
        /// FpDm and FpHm are kept on the result but are not copied into the TaxMechResult built by
        /// the ProcessWhen methods.
        /// </summary>
        private InvalidInvoiceResult BuildResult(string fpqqlsh, string code, string msg,string fpdm, string fphm)
        {
            return new InvalidInvoiceResult { Fpqqlsh = fpqqlsh, Code = code, Msg = msg, FpDm = fpdm, FpHm = fphm };
        }

        /// <summary>
        /// Downloads one buyer table by its number XXBBH; the history row is keyed by XXBLsh and is
        /// written as downloading before the device call, outside the try, so a database failure
        /// there propagates to the caller.
        /// </summary>
        public bool DownloadGFRedInfo(ApplyWithContext<DownloadXXBModel> capply)
        {
            var context = capply.Context;
            DownloadXXBModel model = capply.Apply;

            BackupInputFile(model);
            string startDate = model.StartDate;
            string endDate = model.EndDate;
            logger.Info("下载购方红字申请表。流水号：{0}；信息表编号：{1}。", model.XXBLsh, model.XXBBH);
            NoticeEventClass.ShowPopMsg("收到下载购方红字申请表请求：流水号：" + model.XXBLsh + "；信息表编号"+model.XXBBH+ "。", "新消息");

            InvoiceHis invhis = new InvoiceHis { Fpqqlsh = model.XXBLsh, Status = InvoiceHisEnum.红字信息表下载中.ToString(), Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Kprq = DateTime.Now.ToString("yyyyMMddHHmmss"), Fpjz = "1", Fplx = "401" };
            Db.GetInstance().UpdateRedInfoUpload(invhis);
            RefreshInvoice.Invoke();

            string resultXml = string.Empty;

            try
            {
                
                // DateTime.MinValue for both dates together with a table number selects by number
                // rather than by date range.
                resultXml = TaxDevice.AbstractTaxDevice.GetTaxDevice().DownloadXXB(DateTime.MinValue, DateTime.MinValue, model.XXBBH);

                if (string.IsNullOrEmpty(resultXml))
                {
                    throw new Exception("下载购方红字信息表失败");
                }
                // The reply is identified by the table number XXBBH, while the history update and
                // the failure skeleton use the request's XXBLsh.
                InvalidInvoiceResult dowloadResult = new InvalidInvoiceResult { Fpqqlsh = model.XXBBH, Code = "0000", Msg = "下载购方红字信息表成功" };

                ProcessWhenDownloadXXBSuccess(context, dowloadResult, resultXml,model.XXBLsh);

                return true;

            }
            catch (Exception ex)
            {
                logger.Info(string.Format("DownloadGFRedInfo Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                InvalidInvoiceResult dowloadResult = new InvalidInvoiceResult { Fpqqlsh = model.XXBBH, Code = "9999", Msg = ex.Message};
                string returnXml = CreateContent(model.XXBLsh, dowloadResult.Code, dowloadResult.Msg);

                ProcessWhenDownloadXXBFailed(context, dowloadResult, returnXml, model.XXBLsh);

                return false;
            }

        }

        /// <summary>
        /// Date parsing happens before the try block, so an unparseable StartDate or EndDate throws
        /// to the caller without any MQ reply; no history row is written on this path.
        /// </summary>
        public bool DownloadGFRedInfobYTime(ApplyWithContext<DownloadXXBModel> contextwithapply)
        {
            var context = contextwithapply.Context;
            DownloadXXBModel model = contextwithapply.Apply;
            BackupInputFile(model);
            string startDate = model.StartDate;
            string endDate = model.EndDate;
            // DateTime.TryParse uses the current culture, so accepted date formats depend on the
            // machine's regional settings.
            bool startParsResult = DateTime.TryParse(startDate, out DateTime startDT);
            DateTime endDT;
            bool endParsResult = DateTime.TryParse(endDate, out endDT);
            if (!startParsResult || !endParsResult)
            {
                throw new Exception("申请时间范围格式错误,起始为:" + startDate + ",结束为：" + endDate);
            }
            logger.Info("按照时间范围下载红字申请表。流水号：" + context.Id);
            NoticeEventClass.ShowPopMsg("收到下载购方红字申请表请求：流水号：" + context.Id + "。", "新消息");


            string resultXml = string.Empty;

            try
            {
                
                // An empty table number means the device selects by the parsed date range.
                resultXml = TaxDevice.AbstractTaxDevice.GetTaxDevice().DownloadXXB(startDT, endDT,string.Empty);

                if (string.IsNullOrEmpty(resultXml))
                {
                    throw new Exception("下载红字信息表失败");
                }
                // The reply uses the MQ context Id as its identifier, since a range download has
                // no single table number.
                InvalidInvoiceResult dowloadResult = new InvalidInvoiceResult { Fpqqlsh = context.Id, Code = "0000", Msg = "下载红字信息表成功" };
                ProcessWhenDownloadXXBByTimeSuccess(context, dowloadResult, resultXml);
                return true;


               

            }
            catch (Exception ex)
            {
                logger.Info(string.Format("DownloadGFRedInfobYTime Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                InvalidInvoiceResult dowloadResult = new InvalidInvoiceResult { Fpqqlsh = context.Id, Code = "9999", Msg = ex.Message};
                string returnXml = CreateContent(model.XXBLsh, dowloadResult.Code, dowloadResult.Msg);

                ProcessWhenDownloadXXBByTimeFailed(context, dowloadResult, returnXml, model.XXBLsh);

                return false;
            }
        }

        /// <summary>
        /// Returns the device's record of a successful upload for this history row, or null when
        /// there is no row, no ReqBillNo, nothing parsable, no match, or any exception; callers
        /// read null as "not uploaded yet".
        /// </summary>
        public FPXT IsUploadSucced(string xxblsh)
        {
            try
            {
                InvoiceHis invhis = Db.GetInstance().GetInvoiceHisByFpqqlsh(xxblsh);
                if (invhis == null || string.IsNullOrEmpty(invhis.ReqBillNo))
                {
                    logger.Info("未查询到信息表申请记录：" + xxblsh);
                    return null;
                }
                string ReqBillNo = invhis.ReqBillNo;
                // Only tables from the last month up to now are searched, so an upload older than
                // a month is not found and would be uploaded again.
                DateTime startDT = DateTime.Now.AddMonths(-1);
                DateTime endDT = DateTime.Now;
                var xxb = TaxDevice.AbstractTaxDevice.GetTaxDevice().DownloadXXB(startDT, endDT, string.Empty);
                logger.Info("上传时下载红字信息表" + xxb);
                var xxbobj = XmlSerializerHelper.DeserializeToObject<FPXT>(xxb);
                if (xxbobj == null)
                {
                    logger.Info("xxbobj is nll");
                    return null;
                }
                // Only a table with the stored ReqBillNo and status "TZD0000" counts; with several
                // matches the first in device order wins.
                var objxxb = xxbobj.OUTPUT.DATA.Where(u => u.ReqBillNo == ReqBillNo && u.StatusDM == "TZD0000").FirstOrDefault();
                if (objxxb == null)
                {
                    logger.Info("xxb is nll");
                    return null;
                }
                // DATA is replaced by a list holding just the match, which is why
                // ProcessBeforeUploadXXB reports ALLCOUNT as 1.
                xxbobj.OUTPUT.DATA = new List<RedInvReqBill>() { objxxb };
                return xxbobj;

            }
            catch (Exception ex)
            {
                logger.Error("上传时下载红字信息表出错"+ex.Message+"堆栈"+ex.StackTrace);
                return null;
            }

           
        }
        #endregion

        #region protected
        /// <summary>
        /// Builds a reply skeleton for failures: CODE and MESS under OUTPUT, plus
        /// DATA/RedInvReqBill with XxbLsh set to the given number and empty ResBillNo, StatusDM and
        /// StatusMC elements. Returns null only if building the document throws.
        /// </summary>
        protected string CreateContent(string fpqqlsh,string returncode,string msg)
        {
            try
            {
                var xd = new XmlDocument();
                var xmlelem = xd.CreateElement("FPXT");
                xd.AppendChild(xmlelem);

                XmlElement output = xd.CreateElement("OUTPUT");
                xmlelem.AppendChild(output);

                XmlElement code = xd.CreateElement("CODE");
                code.InnerText = returncode;
                output.AppendChild(code);

                XmlElement mess = xd.CreateElement("MESS");
                mess.InnerText = msg;
                output.AppendChild(mess);

                XmlElement data = xd.CreateElement("DATA");
                output.AppendChild(data);
                var RedInvReqBill = xd.CreateElement("RedInvReqBill");
                data.AppendChild(RedInvReqBill);

                var xxblsh = xd.CreateElement("XxbLsh");
                xxblsh.InnerText = fpqqlsh;
                RedInvReqBill.AppendChild(xxblsh);

                var ResBillNo = xd.CreateElement("ResBillNo");
                ResBillNo.InnerText = "";
                RedInvReqBill.AppendChild(ResBillNo);

                var StatusDM = xd.CreateElement("StatusDM");
                StatusDM.InnerText = "";
                RedInvReqBill.AppendChild(StatusDM);

                var StatusMC = xd.CreateElement("StatusMC");
                StatusMC.InnerText = "";
                RedInvReqBill.AppendChild(StatusMC);

                return xd.OuterXml;
            }
            catch (Exception ex)
            {

                logger.Error(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
            }

            return null;
        }

        /// <summary>
        /// 成功返回Result
        /// </summary>
        protected void ProcessWhenSuccess(Context context, InvalidInvoiceResult result, string returnXml)
        {
            // The MQ reply goes out first, then the history row becomes the success status with
            // the result message; a send failure is only logged inside DoSendReturnMessage, so the
            // row is still updated.
            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.UPLOADREDINFO);
            InvoiceHis invoiceHis = new InvoiceHis { Fpqqlsh = result.Fpqqlsh, Status = InvoiceHisEnum.红字信息表申请成功.ToString(), ErrorMsg = result.Msg, Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            Db.GetInstance().UpdateRedInfoUpload(invoiceHis);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            RefreshInvoice.Invoke();
            NoticeEventClass.ShowPopMsg("上传红字信息表成功", "提示");
        }

        /// <summary>
        /// 成功返回Result
        /// </summary>
        protected void ProcessWhenDownloadXXBSuccess(Context context, InvalidInvoiceResult result, string returnXml, string lsh)
        {
           
            // Fpdm and Fphm come from the first downloaded table and may be empty if it could not
            // be parsed; they are stored on the row keyed by lsh, not by the table number in
            // result.
            ParseDownloadReInfoXXB(returnXml, out string fpdm, out string fphm);

            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.DOWNLOADREDINFO);
            InvoiceHis invoiceHis = new InvoiceHis { Fpqqlsh = lsh, Status = InvoiceHisEnum.红字信息表下载成功.ToString(), Fpdm = fpdm, Fphm = fphm, Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            Db.GetInstance().UpdateRedInfoUpload(invoiceHis);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            RefreshInvoice.Invoke();
            NoticeEventClass.ShowPopMsg("下载购方红字信息表成功", "提示");
        }


        /// <summary>
        /// 成功返回Result
        /// </summary>
        protected void ProcessWhenDownloadXXBByTimeSuccess(Context context, InvalidInvoiceResult result, string returnXml)
        {
            // A range download has no single history row, so only the MQ reply and a pop-up are
            // produced.
            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.DOWNLOADREDINFOBYTIME);
            NoticeEventClass.ShowPopMsg("下载红字信息表成功", "提示");
        }

        /// <summary>
        /// Used for every failed upload, including unsupported invoice types and caught exceptions;
        /// it sends the reply before writing the failed status and the error message to the history
        /// row.
        /// </summary>
        protected void ProcessWhenFailed(Context context, InvalidInvoiceResult result, string returnXml)
        {
            logger.Info("上传服务器。");

            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.UPLOADREDINFO);
            InvoiceHis invoiceHis = new InvoiceHis { Fpqqlsh = result.Fpqqlsh, Status = InvoiceHisEnum.红字信息表申请失败.ToString(), ErrorMsg = result.Msg, Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            Db.GetInstance().UpdateRedInfoUpload(invoiceHis);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            RefreshInvoice.Invoke();
            NoticeEventClass.ShowPopMsg("上传红字信息表失败，" + result.Msg, "提示");
        }
        /// <summary>
        /// Mirrors the download success path but stores the failure status and message; the MQ
        /// reply is tagged with result.Fpqqlsh, while the row is keyed by lsh.
        /// </summary>
        protected void ProcessWhenDownloadXXBFailed(Context context, InvalidInvoiceResult result, string returnXml,string lsh)
        {
            logger.Info("上传服务器。");

            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.DOWNLOADREDINFO);
            InvoiceHis invoiceHis = new InvoiceHis { Fpqqlsh = lsh, Status = InvoiceHisEnum.红字信息表下载失败.ToString(), ErrorMsg = result.Msg, Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            Db.GetInstance().UpdateRedInfoUpload(invoiceHis);
            logger.Info("更新发票申请：" + result.Fpqqlsh);
            RefreshInvoice.Invoke();
            NoticeEventClass.ShowPopMsg(InvoiceHisEnum.红字信息表下载失败.ToString() + "，" + result.Msg, "提示");
        }

        /// <summary>
        /// The lsh parameter is not used here; as with the success case, no history row is touched
        /// for range downloads.
        /// </summary>
        protected void ProcessWhenDownloadXXBByTimeFailed(Context context, InvalidInvoiceResult result, string returnXml, string lsh)
        {
            TaxMechResult taxMechResult = new TaxMechResult { Fpqqlsh = result.Fpqqlsh, Returncode = result.Code, Returnmsg = result.Msg };
            DoSendReturnMessage(context, taxMechResult, returnXml, InvoiceReturnResultEnum.DOWNLOADREDINFOBYTIME);
            NoticeEventClass.ShowPopMsg(InvoiceHisEnum.红字信息表下载失败.ToString() + "，" + result.Msg, "提示");
        }
        #endregion
        /// <summary>
        /// Wraps the result in an MqMessage whose context is a copy of the request context
        /// re-identified by the result's number, and sends it with an "fpqqlsh" header; any failure
        /// is logged and swallowed so callers carry on.
        /// </summary>
        private void DoSendReturnMessage(Context context, TaxMechResult taxMechResult, string content, InvoiceReturnResultEnum invoiceReturnResult)
        {
            try
            {
                Context contentContext = GetContext(invoiceReturnResult, taxMechResult.Fpqqlsh, context);
                InvoiceReturnResult customizeDataContext = BuildInvoiceReturnResult(taxMechResult, content, invoiceReturnResult);
                MqMessage<InvoiceReturnResult> result = new MqMessage<InvoiceReturnResult>()
                {
                    Data = customizeDataContext,
                    Context = contentContext
                };
                MqHelper.GetInstance().SendReturnMessage(result, new Dictionary<string, object> { { "fpqqlsh", taxMechResult.Fpqqlsh } });
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
            }
        }
        /// <summary>
        /// Copies the tenant, taxpayer, equipment, organisation, user and invoice-type fields from
        /// the incoming context, replacing only Id with the result number and Type with the enum
        /// name; a null cont throws.
        /// </summary>
        private static Context GetContext(InvoiceReturnResultEnum contextEnum, string lsh, Context cont)
        {
            return new Context()
            {
                Id = lsh,
                Corpid = cont.Corpid,
                Nsrsbh = cont.Nsrsbh,
                EquipmentCode = cont.EquipmentCode,
                Type = contextEnum.ToString(),
                Orgid = cont.Orgid,
                UserId = cont.UserId,
                Fplx = cont.Fplx
            };
        }
        /// <summary>
        /// InvoiceType carries the operation enum name, for example UPLOADREDINFO, so the receiver
        /// can tell upload, number download and range download replies apart.
        /// </summary>
        protected InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content, InvoiceReturnResultEnum invoiceReturnResult)
        {
            return new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = invoiceReturnResult.ToString()
            };
        }

        /// <summary>
        /// 备份申请文件
        /// </summary>
        /// <param name="invoiceApply"></param>
        private void BackupInputFile(InvoiceApply invoiceApply)
        {
            try
            {
                // Backups go to GardeVo\invoice under the user's personal folder; the directory is
                // created on first use.
                string path = $"{System.Environment.GetFolderPath(Environment.SpecialFolder.Personal)}\\GardeVo\\" + "invoice";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The raw request data is written under a name built from the invoice type name,
                // the operation and Fpqqlsh; any error, including a rejected path, is only logged
                // and never stops the upload.
                File.WriteAllText(GetBackupFilePath(path, Fplx.GetNameOfFplx(invoiceApply.Fplx.ToString()) + "_上传红字信息表_" + invoiceApply.Fpqqlsh + ".json"), invoiceApply.Data, System.Text.Encoding.GetEncoding("UTF-8"));
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
            }
        }

        /// <summary>
        /// 备份申请文件
        /// </summary>
        /// <param name="invoiceApply"></param>
        private void BackupInputFile(DownloadXXBModel invoiceApply)
        {
            try
            {
                string path = $"{System.Environment.GetFolderPath(Environment.SpecialFolder.Personal)}\\GardeVo\\" + "invoice";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Here the whole model is serialized to JSON, and the file name starts with an
                // underscore because no invoice type prefix is added.
                File.WriteAllText(GetBackupFilePath(path, "_下载红字信息表_" + invoiceApply.XXBLsh + ".json"), Newtonsoft.Json.JsonConvert.SerializeObject(invoiceApply), System.Text.Encoding.GetEncoding("UTF-8"));
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Message: {0}" + Environment.NewLine + "StackTrace: {1}" + Environment.NewLine + "InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
            }
        }

        /// <summary>
        /// 生成备份文件完整路径，且必须位于备份目录内
        /// </summary>
        private static string GetBackupFilePath(string folder, string fileName)
        {
            // A trailing separator is forced so the prefix test below matches whole directory
            // names; without it a sibling folder such as "invoice2" would also pass the check
            // against "invoice".
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(baseFull + fileName);
            // Resolving first and then comparing case-insensitively rejects names that climb out
            // of the folder: a name of "..\\x.json" resolves to the parent folder and throws
            // ArgumentException, which the BackupInputFile callers catch and log.
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("备份文件路径不在备份目录内：" + fileName);
            }
            return full;
        }
    }
}
