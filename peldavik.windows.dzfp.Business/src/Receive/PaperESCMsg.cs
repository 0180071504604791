/*
 * Handles ESC paper-invoice requests. It keeps the reply text and failure handling of
 * PaperInvoiceMsgV2 and replaces only request conversion and comparison. ConvertToEinoivceData
 * reads the ESCbusiness body into the invoice code, invoice number, buyer name and the ESC_ fields
 * of the first item's detailMotor. CompareApplyDataWithTaxcardData compares exactly those values.
 */
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Business.Helper;

namespace peldavik.windows.dzfp.Business.Receive
{
    class PaperESCMsg : PaperInvoiceMsgV2
    {
        public PaperESCMsg(IResultHelper resultHelper) : base(resultHelper)
        {

        }

        /// <summary>
        /// Compares with exact string equality: invoice code, invoice number, buyer name and the
        /// eight ESC_ fields of the first item. No amounts are compared. Both inputs must have a
        /// first item with a detailMotor.
        /// </summary>
        public override bool CompareApplyDataWithTaxcardData(EinvoiceData applydata, EinvoiceData taxcarddata)
        {
            return applydata.fpDm == taxcarddata.fpDm &&
                applydata.fpHm == taxcarddata.fpHm &&
                applydata.gmfMc == taxcarddata.gmfMc &&
                applydata.items[0].detailMotor.ESC_cjh == taxcarddata.items[0].detailMotor.ESC_cjh &&
                applydata.items[0].detailMotor.ESC_gfdm == taxcarddata.items[0].detailMotor.ESC_gfdm &&
                applydata.items[0].detailMotor.ESC_gfdz == taxcarddata.items[0].detailMotor.ESC_gfdz &&
                applydata.items[0].detailMotor.ESC_gfdh == taxcarddata.items[0].detailMotor.ESC_gfdh &&
                applydata.items[0].detailMotor.ESC_cpzh == taxcarddata.items[0].detailMotor.ESC_cpzh &&
                applydata.items[0].detailMotor.ESC_djzh == taxcarddata.items[0].detailMotor.ESC_djzh &&
                applydata.items[0].detailMotor.ESC_cllx == taxcarddata.items[0].detailMotor.ESC_cllx &&
                applydata.items[0].detailMotor.ESC_cpxh == taxcarddata.items[0].detailMotor.ESC_cpxh
                ;
        }

        public override EinvoiceData ConvertToEinoivceData(string applyxml)
        {
            ESCxmlBody body = XmlSerializerHelper.DeserializeToObject<ESCbusiness>(applyxml).body;
            EinvoiceData einvoiceData = new EinvoiceData
            {
                fpDm = body.fpdm,
                fpHm = body.fphm,
                gmfMc = body.gfmc,

            };
            // Writes into items[0] of a newly built EinvoiceData, so this needs the EinvoiceData
            // constructor to provide a first item with a detailMotor. Note that body.clsbdh is
            // stored as ESC_cjh.
            einvoiceData.items[0].detailMotor.ESC_cjh = body.clsbdh;
            einvoiceData.items[0].detailMotor.ESC_gfdm = body.gfdm;
            einvoiceData.items[0].detailMotor.ESC_gfdz = body.gfdz;
            einvoiceData.items[0].detailMotor.ESC_gfdh = body.gfdh;
            einvoiceData.items[0].detailMotor.ESC_cpzh = body.cpzh;
            einvoiceData.items[0].detailMotor.ESC_djzh = body.djzh;
            einvoiceData.items[0].detailMotor.ESC_cllx = body.cllx;
            einvoiceData.items[0].detailMotor.ESC_cpxh = body.cpxh;
            return einvoiceData;
        }
    }
}
