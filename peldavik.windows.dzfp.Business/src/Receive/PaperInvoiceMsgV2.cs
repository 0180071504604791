/*
 * Handles paper-invoice requests. It turns request XML of the Kp/Fpxx/Fpsj/Fp layout into
 * EinvoiceData and builds a one-line text reply instead of XML. Both CreateContent overloads write
 * a bracketed timestamp and the request serial number. They then add either the code and number of
 * the issued invoice or the return code and the failure reason. PaperMotorMsgV2 and PaperESCMsg
 * derive from this class and override only conversion and comparison, so they share its reply text
 * and failure handling.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using peldavik.windows.dzfp.Business.Helper;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.Receive
{
    class PaperInvoiceMsgV2 : AbstractReceiveMsg2
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public PaperInvoiceMsgV2(IResultHelper resultHelper) : base(resultHelper)
        {
        }
        /// <summary>
        /// Reads KPLX, XXB_BH, YFP_DM and YFP_HM under Kp/Fpxx/Fpsj/Fp. A missing node throws on
        /// InnerText, and the catch turns that into four empty outputs and false. LoadXml sits
        /// outside the try, so malformed XML throws to the caller.
        /// </summary>
        private bool ParseXmlInvoiceZY_Red(String xml, out String kplx, out String xxbbh, out String fpdm, out String fphm)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.LoadXml(xml);
            try
			{
				kplx = doc.SelectSingleNode("Kp/Fpxx/Fpsj/Fp/KPLX").InnerText;
				xxbbh = doc.SelectSingleNode("Kp/Fpxx/Fpsj/Fp/XXB_BH").InnerText;
				fpdm = doc.SelectSingleNode("Kp/Fpxx/Fpsj/Fp/YFP_DM").InnerText;
				fphm = doc.SelectSingleNode("Kp/Fpxx/Fpsj/Fp/YFP_HM").InnerText;
				return true;
			}
			catch (Exception ex)
			{
                logger.Error("ParseXmlInvoiceZY_Red Message:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
                kplx = "";
				xxbbh = "";
				fpdm = "";
				fphm = "";
				return false;
			}
        }
        /// <summary>
        /// The timestamp comes from the invoice's KPRQ, so with a null fpxx the StringBuilder
        /// starts empty and the text begins with the serial number. A non-null fpxx always reports
        /// result 1.
        /// </summary>
        protected override string CreateContent(Fpxx fpxx, String fpqqlsh, string returncode, string msg)
        {
            if (msg!=null)
            {
                // Removes line breaks so the reply stays on a single line.
                msg = msg.Replace("\n", "").Replace("\r", "");
            }
            StringBuilder retmsg = new StringBuilder(fpxx?.KPRQ.ToString("[yyyy-MM-dd HH:mm:ss] "));
            retmsg.Append("单据号:").Append(fpqqlsh).Append(",");
            if (fpxx != null)
            {
                retmsg.Append("开具结果:").Append("1").Append(",");
                retmsg.Append("对应发票信息:增值税普通发票,");
                retmsg.Append(fpxx.FPDM).Append(",").Append(fpxx.FPHM);
            }
            else
            {
                // Example: with a null fpxx, fpqqlsh A1, returncode 0 and msg "no paper", the text
                // is 单据号:A1,开具结果:0,开具失败原因:no paper.
                retmsg.Append("开具结果:").Append(returncode).Append(",");
                retmsg.Append("开具失败原因:").Append(msg);
            }
            return retmsg.ToString();
        }

        /// <summary>
        /// Uses code 9999 and passes msg through as given, without the prefix that the electronic
        /// variant adds. Both folder-type branches produce the same null-Fpxx result and content.
        /// </summary>
        public override void BuildKPFailedResult(string fpqqlsh,string msg, out TaxMechResult result, out string content)
        {
            string retcode = "9999";
            InvoiceSetting setting = AppConfigHelper.GetInstance().Setting;
            if (AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder) == equipmentType.GeRen)
            {
                Fpxx fpxx = null;
                result = ChangeToTaxMechResult(fpxx, fpqqlsh, retcode, msg);
                content = CreateContent(fpxx, fpqqlsh, retcode, msg);
                return;
            }
            Fpxx fpResult = null;
            result = ChangeToTaxMechResult(fpResult, fpqqlsh, retcode, msg);
            content = CreateContent(fpResult, fpqqlsh, retcode, msg);
        }

        /// <summary>
        /// Builds the same text as the Fpxx overload, but the timestamp is the current time, so it
        /// is present even when fpxx is null.
        /// </summary>
        protected override string CreateContent(DataRepairData fpxx, string fpqqlsh, string returncode, string msg)
        {
            if (msg != null)
            {
                msg = msg.Replace("\n", "").Replace("\r", "");
            }
            StringBuilder retmsg = new StringBuilder(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss] "));
            retmsg.Append("单据号:").Append(fpqqlsh).Append(",");
            if (fpxx != null)
            {
                retmsg.Append("开具结果:").Append("1").Append(",");
                retmsg.Append("对应发票信息:增值税普通发票,");
                retmsg.Append(fpxx.fpDm).Append(",").Append(fpxx.fpHm);
            }
            else
            {
                retmsg.Append("开具结果:").Append(returncode).Append(",");
                retmsg.Append("开具失败原因:").Append(msg);
            }
            return retmsg.ToString();
        }
        /// <summary>
        /// 当处理失败时
        /// </summary>
        public override void ProcessWhenFailed(string fpqqlsh, string msg)
        {
            // The failure code here is 0, not the 9999 that BuildKPFailedResult uses, and it
            // appears in the reply text as result 0.
            string retcode = "0";
            InvoiceSetting invoiceSetting = AppConfigHelper.GetInstance().Setting;
            if (AppConfigHelper.GetInstance().SoftFolderType(invoiceSetting.SoftFolder) == equipmentType.GeRen)  //如果是个人版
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
            // When printing is enabled, a failure also sets the shared
            // NoticeEventClass.ShouldStopService flag. Nothing here resets it.
            if (AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint)
            {
                NoticeEventClass.ShouldStopService = true;

            }
        }

        /// <summary>
        /// Copies the Fp header and each Spxx line into EinvoiceData, with fplx fixed to "5".
        /// </summary>
        public override EinvoiceData ConvertToEinoivceData(string applyxml)
        {
            Kp kpobj = XmlSerializerHelper.DeserializeToObject<Kp>(applyxml);
            FP fp = kpobj.Fpxx.Fpsj.Fp;
            EinvoiceData einvoiceData = new EinvoiceData
            {
                bz = fp.Bz,
                fhr = fp.Fhr,
                fplx = "5",
                gmfDzdh = fp.Gfdzdh,
                gmfMc = fp.Gfmc,
                gmfNsrsbh = fp.Gfsh,
                gmfYhzh = fp.Gfyhzh,
                hjje = fp.hjje,
                hjse = fp.hjse,
                jshj = fp.jshj,
                kpr = fp.Kpr,
                skr = fp.Skr,
                xsfDzdh = fp.Xfdzdh,
                xsfMc = fp.Xfmc,
                xsfNsrsbh = fp.Xfsh,
                xsfYhzh = fp.Xfyhzh,
                yfpDm = fp.YFP_DM,
                yfpHm = fp.YFP_HM
            };
            //开票内容（发票行）
            Sph[] spxxs = kpobj.Fpxx.Fpsj.Fp.Spxx;
            // Within each line, Slv goes to sl and Sl goes to xmsl, so the two similar names are
            // crossed over.
            List<item> items = new List<item>();
            for (int i = 0; i < spxxs.Length; i++)
            {
                item item = new item
                {
                    dw = spxxs[i].Jldw,
                    ggxh = spxxs[i].Ggxh,
                    se = spxxs[i].Se,
                    sl = spxxs[i].Slv,
                    xmsl = spxxs[i].Sl,
                    spbm = spxxs[i].Spbm,
                    xmdj = spxxs[i].Dj,
                    xmje = spxxs[i].Je,
                    kce = spxxs[i].Kce
                };
                items.Add(item);
            }
            einvoiceData.items = items;
            return einvoiceData;
        }

        /// <summary>
        /// Passes both records to the shared ComparePaperAndEinvoice helper.
        /// </summary>
        public override bool CompareApplyDataWithTaxcardData(EinvoiceData applydata, EinvoiceData taxcarddata)
        {
            //如果数据一致，代表从税控盘上取的发票信息没错
            return ComparePaperAndEinvoice(applydata, taxcarddata);
        }

    }
}
