/*
 * Builds the reply for electronic-invoice requests as XML, and turns incoming request XML into an
 * EinvoiceData so it can be compared with what the tax device returned. The two CreateContent
 * overloads build the same business/RESPONSE_COMMON_FPKJ element tree, one from an Fpxx and one
 * from a DataRepairData. Each may then append an OFD_URL element built by GetOFDUrl. The
 * DataRepairData path first reads the extraction code from the tax device through GetTqm.
 * BuildKPFailedResult and ProcessWhenFailed both compose code 9999 and a timestamped message, then
 * call ChangeToTaxMechResult and CreateContent with a null Fpxx. ProcessWhenFailed also passes
 * both results to ResultHelper.
 */
using NLog;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.TaxDevice;
using System.Xml;
using peldavik.windows.dzfp.Business.Helper;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Business.Receive
{
    /// <summary>
    /// Overrides the base class's reply building, failure handling, request conversion and data
    /// comparison for electronic-invoice messages.
    /// </summary>
    public class EinvoiceMsgV2 : AbstractReceiveMsg2
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public EinvoiceMsgV2(IResultHelper resultHelper) : base(resultHelper)
        {

        }


        /// <summary>
        /// Builds the reply XML and returns OuterXml. When fpxx is null, the string invoice fields
        /// are written as empty text, so a failure reply keeps the same elements as a success
        /// reply. Any exception is logged and the method returns null instead of throwing.
        /// </summary>
        protected override string CreateContent(Fpxx fpxx, String fpqqlsh, string returncode, string msg)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // OuterXml returns a .NET string, so this declaration only labels the text; no gbk
                // encoding happens in this method.
                XmlNode node = doc.CreateXmlDeclaration("1.0", "gbk", null);
                doc.AppendChild(node);
                XmlElement business = doc.CreateElement("business");
                doc.AppendChild(business);
                XmlElement response = doc.CreateElement("RESPONSE_COMMON_FPKJ");
                business.AppendChild(response);
                XmlElement FPQQLSH = doc.CreateElement("FPQQLSH");
                FPQQLSH.InnerText = fpqqlsh;
                response.AppendChild(FPQQLSH);
                XmlElement BZ = doc.CreateElement("BZ");
                BZ.InnerText = fpxx == null ? "" : fpxx.BZ;
                response.AppendChild(BZ);
                XmlElement EWM = doc.CreateElement("EWM");
                // EWM is always written empty in this reply.
                EWM.InnerText = String.Empty;
                response.AppendChild(EWM);
                XmlElement FP_DM = doc.CreateElement("FP_DM");
                FP_DM.InnerText = fpxx == null ? "" : fpxx.FPDM;
                response.AppendChild(FP_DM);
                XmlElement FP_HM = doc.CreateElement("FP_HM");
                FP_HM.InnerText = fpxx == null ? "" : fpxx.FPHM;
                response.AppendChild(FP_HM);
                XmlElement FP_MW = doc.CreateElement("FP_MW");
                FP_MW.InnerText = fpxx == null ? "" : fpxx.FPMW;
                response.AppendChild(FP_MW);
                XmlElement JQBH = doc.CreateElement("JQBH");
                JQBH.InnerText = fpxx == null ? "" : fpxx.JQBH;
                response.AppendChild(JQBH);
                XmlElement JYM = doc.CreateElement("JYM");
                JYM.InnerText = fpxx == null ? "" : fpxx.JYM;
                response.AppendChild(JYM);
                XmlElement KPRQ = doc.CreateElement("KPRQ");
                // With a null fpxx, the conditional access yields null text. Otherwise the issue
                // time becomes 14 digits: four-digit year, then two digits each for month, day,
                // 24-hour hour, minute and second.
                KPRQ.InnerText = fpxx?.KPRQ.ToString("yyyyMMddHHmmss");
                response.AppendChild(KPRQ);
                XmlElement RETURNCODE = doc.CreateElement("RETURNCODE");
                RETURNCODE.InnerText = returncode;
                response.AppendChild(RETURNCODE);
                XmlElement RETURNMSG = doc.CreateElement("RETURNMSG");
                RETURNMSG.InnerText = msg;
                response.AppendChild(RETURNMSG);

                // The returned device is not used here.
                AbstractTaxDevice.GetTaxDevice();
                // A null fpxx counts as having no OFD file.
                var isEricOFD = fpxx?.IsHasofd ?? false;
                logger.Info($"isofdurl:{AppConfigHelper.GetInstance().GetSettings().UpOfdUrl}");
                // When the UpOfdUrl setting is off, a FPLX.增值税专用发票 invoice returns without OFD_URL
                // even if it has an OFD file. Every other case falls through to the OFD check.
                if (!AppConfigHelper.GetInstance().GetSettings().UpOfdUrl && fpxx != null && fpxx.Fplx == FPLX.增值税专用发票)
                {
                    return doc.OuterXml;
                }
                if (isEricOFD)
                {
                    // Reached only when isEricOFD is true, which needs a non-null fpxx. The
                    // extraction code is taken from fpxx.TQM.
                    var ofdUrl = GetOFDUrl(fpxx?.FPDM, fpxx?.FPHM, Convert.ToDateTime(fpxx?.KPRQ), fpxx?.TQM);
                    XmlElement OFD_URL = doc.CreateElement("OFD_URL");
                    OFD_URL.InnerText = ofdUrl;
                    response.AppendChild(OFD_URL);
                }
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                // The exception is logged on one line and swallowed, so control reaches the null
                // return.
                logger.Error($"Message: {ex.Message} StackTrace: {ex.StackTrace} InnerException: {ex.InnerException}");
            }
            return null;
        }

        /// <summary>
        /// Builds the same element tree as the Fpxx overload, filled from the repair record's
        /// lower-case fields. The OFD extraction code is not on the record, so it is fetched from
        /// the tax device.
        /// </summary>
        protected override string CreateContent(DataRepairData fpxx, String fpqqlsh, string returncode, string msg)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.CreateXmlDeclaration("1.0", "gbk", null);
                doc.AppendChild(node);
                XmlElement business = doc.CreateElement("business");
                doc.AppendChild(business);
                XmlElement response = doc.CreateElement("RESPONSE_COMMON_FPKJ");
                business.AppendChild(response);
                XmlElement FPQQLSH = doc.CreateElement("FPQQLSH");
                FPQQLSH.InnerText = fpqqlsh;
                response.AppendChild(FPQQLSH);
                XmlElement BZ = doc.CreateElement("BZ");
                BZ.InnerText = fpxx == null ? "" : fpxx.bz;
                response.AppendChild(BZ);
                XmlElement EWM = doc.CreateElement("EWM");
                EWM.InnerText = String.Empty;
                response.AppendChild(EWM);
                XmlElement FP_DM = doc.CreateElement("FP_DM");
                FP_DM.InnerText = fpxx == null ? "" : fpxx.fpDm;
                response.AppendChild(FP_DM);
                XmlElement FP_HM = doc.CreateElement("FP_HM");
                FP_HM.InnerText = fpxx == null ? "" : fpxx.fpHm;
                response.AppendChild(FP_HM);
                XmlElement FP_MW = doc.CreateElement("FP_MW");
                FP_MW.InnerText = fpxx == null ? "" : fpxx.fpMw;
                response.AppendChild(FP_MW);
                XmlElement JQBH = doc.CreateElement("JQBH");
                JQBH.InnerText = fpxx == null ? "" : fpxx.jqbh;
                response.AppendChild(JQBH);
                XmlElement JYM = doc.CreateElement("JYM");
                JYM.InnerText = fpxx == null ? "" : fpxx.jym;
                response.AppendChild(JYM);
                XmlElement KPRQ = doc.CreateElement("KPRQ");
                // kprq is a string here. It is empty when null or empty; otherwise it is parsed
                // with Convert.ToDateTime and reformatted to 14 digits. A string that cannot be
                // parsed throws, and the catch then returns null.
                KPRQ.InnerText = string.IsNullOrEmpty(fpxx?.kprq)?"": Convert.ToDateTime(fpxx.kprq).ToString("yyyyMMddHHmmss");
                response.AppendChild(KPRQ);
                XmlElement RETURNCODE = doc.CreateElement("RETURNCODE");
                RETURNCODE.InnerText = returncode;
                response.AppendChild(RETURNCODE);
                XmlElement RETURNMSG = doc.CreateElement("RETURNMSG");
                RETURNMSG.InnerText = msg;
                response.AppendChild(RETURNMSG);

                AbstractTaxDevice.GetTaxDevice();
                var isEricOFD = fpxx.IsHasOfd;

                if (!AppConfigHelper.GetInstance().GetSettings().UpOfdUrl && fpxx != null && fpxx.Fplx == FPLX.增值税专用发票)
                {
                    return doc.OuterXml;
                }
                if (isEricOFD)
                {
                    // Looks the invoice up on the device by code, number and type to get its TQM
                    // before building the URL.
                    var tqm = GetTqm(fpxx?.fpDm, fpxx?.fpHm, fpxx.Fplx);
                    var ofdUrl = GetOFDUrl(fpxx?.fpDm, fpxx?.fpHm, Convert.ToDateTime(fpxx?.kprq), tqm);
                    XmlElement OFD_URL = doc.CreateElement("OFD_URL");
                    OFD_URL.InnerText = ofdUrl;
                    response.AppendChild(OFD_URL);
                }
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message} StackTrace: {ex.StackTrace} InnerException: {ex.InnerException}");
            }
            return null;
        }

        /// <summary>
        /// Asks the current tax device for the invoice and returns its TQM. Returns null when the
        /// device returns no invoice.
        /// </summary>
        private string GetTqm(string fpdm, string fphm, FPLX fplx)
        {
            var tqmfp = AbstractTaxDevice.GetTaxDevice().GetFpFromDevice(fpdm, fphm,fplx);
            return tqmfp?.TQM;
        }

        /// <summary>
        /// Joins the configured OFD host and port into an https URL whose code parameter is
        /// fpdm_fphm_date_tqm, with the date as kprq in yyyyMMdd. For example, fpdm 0123, fphm 4567
        /// and tqm AB give code=0123_4567_&lt;yyyyMMdd&gt;_AB. Null parts concatenate as empty
        /// text.
        /// </summary>
        private string GetOFDUrl(string fpdm, string fphm, DateTime kprq, string tqm)
        {
            string url = "https://" + AppConfigHelper.GetInstance().OFDUrlAddress + ":" + AppConfigHelper.GetInstance().OFDUrlPort + "/api?action=getDoc" + "&code=" + fpdm + "_" + fphm + "_" + kprq.ToString("yyyyMMdd") + "_" + tqm + "&type=3";
            return url;
        }

        /// <summary>
        /// Builds the failure result and reply text and hands them back through the out parameters
        /// without sending them. Both branches of the GeRen check use a null Fpxx, so the outcome
        /// is the same for any folder type.
        /// </summary>
        public override void BuildKPFailedResult(string fpqqlsh,string erroMsg, out TaxMechResult result, out string content)
        {
            string retcode = "9999";
            // The message holds a fixed prefix, the current local time in brackets, the request
            // serial number fpqqlsh, result 0 and the caller's error text, and ends with a
            // full-width stop.
            string msg = "XX_错误代码:0001;错误信息:" + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]") + " 单据号:" + fpqqlsh + ",开具结果:0," + erroMsg + "。";
            InvoiceSetting invoiceSetting = AppConfigHelper.GetInstance().Setting;
            if (AppConfigHelper.GetInstance().SoftFolderType(invoiceSetting.SoftFolder) == equipmentType.GeRen)
            {
                Fpxx fpxx = null;
                result = ChangeToTaxMechResult(fpxx, fpqqlsh, retcode, msg);
                // With a null Fpxx, content is an XML reply with empty invoice fields that carries
                // 9999 and this message.
                content = CreateContent(fpxx, fpqqlsh, retcode, msg);
                return;
            }
            Fpxx fpResult = null;
            result = ChangeToTaxMechResult(fpResult, fpqqlsh, retcode, msg);
            content = CreateContent(fpResult, fpqqlsh, retcode, msg);

        }

        /// <summary>
        /// 当处理失败时
        /// </summary>
        public override void ProcessWhenFailed(string fpqqlsh,  string erroMsg)
        {
            // Uses the same code and message as BuildKPFailedResult, but passes the built result
            // and content to ResultHelper.ProcessWhenFailed instead of returning them.
            string retcode = "9999";
            string msg = "XX_错误代码:0001;错误信息:" + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]") + " 单据号:" + fpqqlsh + ",开具结果:0," + erroMsg + "。";
            InvoiceSetting invoiceSetting = AppConfigHelper.GetInstance().Setting;
            if (AppConfigHelper.GetInstance().SoftFolderType(invoiceSetting.SoftFolder) == equipmentType.GeRen)
            {
                Fpxx fpxx = null;
                TaxMechResult result = ChangeToTaxMechResult(fpxx, fpqqlsh, retcode, msg);
                string content = CreateContent(fpxx, fpqqlsh, retcode, msg);

                ResultHelper.ProcessWhenFailed(result, content);
            }
            else
            {
                Fpxx fpResult = null;
                TaxMechResult result = ChangeToTaxMechResult(fpResult, fpqqlsh, retcode, msg);
                string content = CreateContent(fpResult, fpqqlsh, retcode, msg);
                ResultHelper.ProcessWhenFailed(result, content);
            }
        }

        /// <summary>
        /// Deserializes the request into the business model. It copies the COMMON_FPKJ_FPT header
        /// and each COMMON_FPKJ_XMXXS line into EinvoiceData, with fplx fixed to "1".
        /// </summary>
        public override EinvoiceData ConvertToEinoivceData(string applyxml)
        {
            business businessObj = XmlSerializerHelper.DeserializeToObject<business>(applyxml);
            // Logs the whole deserialized request as JSON before any field is read.
            logger.Info("applyxmlobj:" + JsonConvert.SerializeObject(businessObj));
            COMMON_FPKJ_FPT fpkjfpt = businessObj.REQUEST_COMMON_FPKJ.COMMON_FPKJ_FPT;
            EinvoiceData einvoiceData = new EinvoiceData
            {
                bz = fpkjfpt.BZ,
                fhr = fpkjfpt.FHR,
                fplx = "1",
                gmfDzdh = fpkjfpt.GMF_DZDH,
                gmfMc = fpkjfpt.GMF_MC,
                gmfNsrsbh = fpkjfpt.GMF_NSRSBH,
                gmfYhzh = fpkjfpt.GMF_YHZH,
                hjje = fpkjfpt.HJJE,
                hjse = fpkjfpt.HJSE,
                jshj = fpkjfpt.JSHJ,
                kpr = fpkjfpt.KPR,
                skr = fpkjfpt.SKR,
                xsfDzdh = fpkjfpt.XSF_DZDH,
                xsfMc = fpkjfpt.XSF_MC,
                xsfNsrsbh = fpkjfpt.XSF_NSRSBH,
                xsfYhzh = fpkjfpt.XSF_YHZH,
                yfpDm = fpkjfpt.YFP_DM,
                yfpHm = fpkjfpt.YFP_HM
            };
            COMMON_FPKJ_XMXX[] xmxxs = businessObj.REQUEST_COMMON_FPKJ.COMMON_FPKJ_XMXXS;
            List<item> items = new List<item>();
            // Adds one item per request line, in request order. The line's xmmc is not copied.
            for (int i = 0; i < xmxxs.Length; i++)
            {
                item item = new item
                {
                    dw = xmxxs[i].DW,
                    ggxh = xmxxs[i].GGXH,
                    se = xmxxs[i].SE,
                    sl = xmxxs[i].SL,
                    xmsl = xmxxs[i].XMSL,
                    spbm = xmxxs[i].SPBM,
                    xmdj=xmxxs[i].XMDJ,
                    xmje = xmxxs[i].XMJE,
                    kce = xmxxs[i].KCE
                };
                items.Add(item);
            }
            einvoiceData.items = items;
            return einvoiceData;
        }

        /// <summary>
        /// Uses the shared ComparePaperAndEinvoice check, the same one PaperInvoiceMsgV2 uses.
        /// </summary>
        public override bool CompareApplyDataWithTaxcardData(EinvoiceData applydata, EinvoiceData taxcarddata)
        {
            return ComparePaperAndEinvoice(applydata, taxcarddata);
        }

    }
}
