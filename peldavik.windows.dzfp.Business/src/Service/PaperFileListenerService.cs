/*
 * Specialises the base file listener for paper invoice logs: only .txt files are taken, parsed by
 * PaperResultParser, and a result succeeds when Returncode is exactly "1". Return results and
 * history records are delegated to a PInvoiceResultHelper. The base class, built with the RabbitMQ
 * service, calls these overrides.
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
    /// 监听税控软件生成的纸质发票开具日志（txt，取最后一行的开具结果）
    /// </summary>
    public class PaperFileListenerService : AbstractFileListenerService
    {
        /// <summary>
        /// 开票历史与回传内容同开票结果回调
        /// </summary>
        private readonly AbstractResultHelper resultHelper = new PInvoiceResultHelper();

        public PaperFileListenerService(RabbitMqService mqService) : base(mqService)
        {
        }

        protected override ITaxResultParser<TaxMechResult> InitTaxResultParser()
        {
            return new PaperResultParser();
        }

        /// <summary>
        /// 结果目录：配置项PaperOutputFolder，未配置时为我的文档下的GardeVo\output\paper
        /// </summary>
        protected override string GetPaperOutputFolder()
        {
            // A missing key leaves folder null; null or empty falls back to the Personal folder,
            // for example Documents\GardeVo\output\paper.
            AppConfigHelper.GetInstance().ConfigFile.TryGetValue("PaperOutputFolder", out string folder);
            return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\output\\paper" : folder;
        }

        protected override bool IsSuccess(TaxMechResult invoiceResult)
        {
            // The comparison is exact, so "01" or a null Returncode counts as failure.
            return "1".Equals(invoiceResult.Returncode);
        }

        protected override bool IgnoreFile(string filename)
        {
            // The extension test ignores case, so .TXT is accepted; other files are skipped.
            return !filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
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
