/*
 * Specialises the base file listener for electronic invoice results: only .xml files are taken,
 * parsed by EinvoiceResultParser, and a result succeeds when Returncode is exactly 0000. Return
 * results and history records are delegated to an EInvoiceResultHelper. The base class, built with
 * the RabbitMQ service, calls these overrides.
 */
using System;
using peldavik.windows.dzfp.Business.Helper;
using peldavik.windows.dzfp.Business.Parser;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.MQ;

namespace peldavik.windows.dzfp.Business.Service
{
    /// <summary>
    /// 监听税控软件生成的电子发票开具结果（xml）
    /// </summary>
    public class EinvoiceFileListenerService : AbstractFileListenerService
    {
        /// <summary>
        /// 开票历史与回传内容同开票结果回调
        /// </summary>
        private readonly AbstractResultHelper resultHelper = new EInvoiceResultHelper();

        public EinvoiceFileListenerService(RabbitMqService mqService) : base(mqService)
        {
        }

        protected override ITaxResultParser<TaxMechResult> InitTaxResultParser()
        {
            return new EinvoiceResultParser();
        }

        /// <summary>
        /// 结果目录：配置项OutputFolder，未配置时为我的文档下的GardeVo\output\einvoice
        /// </summary>
        protected override string GetPaperOutputFolder()
        {
            // A missing key leaves folder null; null or empty falls back to the Personal folder,
            // for example Documents\GardeVo\output\einvoice.
            AppConfigHelper.GetInstance().ConfigFile.TryGetValue("OutputFolder", out string folder);
            return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\output\\einvoice" : folder;
        }

        protected override bool IsSuccess(TaxMechResult invoiceResult)
        {
            // The comparison is exact; a null Returncode counts as failure.
            return "0000".Equals(invoiceResult.Returncode);
        }

        protected override bool IgnoreFile(string filename)
        {
            // The extension test ignores case, so .XML is accepted; other files are skipped.
            return !filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        }

        protected override InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            return resultHelper.BuildInvoiceReturnResult(taxMechResult, content);
        }

        protected override InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply)
        {
            return resultHelper.BuildInvoiceHis(taxMechResult, content, apply);
        }
    }
}
