using System;
using peldavik.windows.dzfp.Business.Parser;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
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
        public EinvoiceFileListenerService(RabbitMqService mqService) : base(mqService)
        {
        }

        protected override ITaxResultParser<TaxMechResult> InitTaxResultParser()
        {
            return new EinvoiceResultParser();
        }

        /// <summary>
        /// 结果目录：配置项EinvoiceOutputFolder，未配置时为我的文档下的GardeVo\output\einvoice
        /// </summary>
        protected override string GetPaperOutputFolder()
        {
            AppConfigHelper.GetInstance().ConfigFile.TryGetValue("EinvoiceOutputFolder", out string folder);
            return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\output\\einvoice" : folder;
        }

        protected override bool IsSuccess(TaxMechResult invoiceResult)
        {
            return "0000".Equals(invoiceResult.Returncode);
        }

        protected override bool IgnoreFile(string filename)
        {
            return !filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        }

        protected override InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            return new InvoiceReturnResult
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = InvoiceReturnResultEnum.EInvoice.ToString()
            };
        }

        protected override InvoiceHis BuildInvoiceHis(TaxMechResult taxMechResult, string content, InvoiceApply apply)
        {
            return new InvoiceHis
            {
                Fpqqlsh = taxMechResult.Fpqqlsh,//发票请求流水号
                Fpdm = taxMechResult.FpDm,//发票代码
                Fphm = taxMechResult.FpHm,//发票号码
                Kprq = taxMechResult.Kprq,//开票日期
                Data = content,//开具结果
                Status = InvoiceHisEnum.正在生成版式文件.ToString(),//状态 开票成功，正在生成版式文件
                ErrorMsg = taxMechResult.Returnmsg,//错误信息
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),//时间戳
                Fpjz = apply.Fpjz,
                Fplx = apply.Fplx.ToString()
            };
        }
    }
}
