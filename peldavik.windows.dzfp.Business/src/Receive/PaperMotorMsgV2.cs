/*
 * Handles jdcbusiness paper-invoice requests and keeps the reply text and failure handling of
 * PaperInvoiceMsgV2. ConvertToEinoivceData maps the request body to an EinvoiceData holding a
 * single item with a DetailMotor. CompareApplyDataWithTaxcardData then checks the common fields,
 * the DetailMotor fields, both totals, zjhm and the item's xmmc and ggxh.
 */
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Business.Helper;

namespace peldavik.windows.dzfp.Business.Receive
{
    class PaperMotorMsgV2 : PaperInvoiceMsgV2
    {

        public PaperMotorMsgV2(IResultHelper resultHelper) : base(resultHelper)
        {

        }

        public override EinvoiceData ConvertToEinoivceData(string applyxml)
        {
            body body = XmlSerializerHelper.DeserializeToObject<jdcbusiness>(applyxml).body;
            // Address and phone are joined with no separator, and so are bank and account. For
            // example, dz "A" and dh "1" give xsfDzdh "A1".
            EinvoiceData einvoiceData = new EinvoiceData
            {
                zjhm = body.sfzhm,
                fplx = "5",
                gmfMc = body.gfdwmc,
                gmfNsrsbh = body.gfdwsbh,
                jshj = body.jshj,
                kpr = body.kpr,
                xsfDzdh = body.dz + body.dh,
                xsfYhzh = body.khyh + body.zh,
                yfpDm = body.yfpdm,
                yfpHm = body.yfphm,
                hjje = body.bhsj,
                hjse = body.zzsse
            };
            //开票内容（发票行）
            item it = new item
            {
                xmmc = body.cllx,
                ggxh = body.cpxh,
                sl = body.zzssl,
                spbm = body.spbm,
                detailMotor = new DetailMotor()
                {
                    cd = body.cd,
                    cjhm = body.clsbdh,
                    fdjhm = body.fdjhm,
                    jkzmsh = body.jkzmsh,
                    sjdh = body.sjdh,
                    xcrs = body.xcrs,
                    dunwei = body.dw,
                    hgzh = body.hgzh
                }

            };
            // Always exactly one item, which the comparison reads as items[0].
            einvoiceData.items = new List<item>() { it };
            return einvoiceData;
        }

        public override bool CompareApplyDataWithTaxcardData(EinvoiceData applydata, EinvoiceData taxcarddata)
        {
            // CommonCompare runs first, and a mismatch returns false before any DetailMotor field
            // is read.
            bool flag = CommonCompare(applydata, taxcarddata);
            if (flag == false)
            {
                return flag;
            }
            // 机动车开票数据
            DetailMotor applyMotor = applydata.items[0].detailMotor;
            DetailMotor taxcardMotor = taxcarddata.items[0].detailMotor;

            // hjje and hjse count as equal when they differ by less than 0.01. For example,
            // 100.004 and 100.00 match, but 100.02 and 100.00 do not.
            flag = CompareSring(taxcardMotor.cd, applyMotor.cd) && CompareSring(applyMotor.cjhm, taxcardMotor.cjhm)
                && CompareSring(applyMotor.fdjhm, taxcardMotor.fdjhm) && CompareSring(applyMotor.jkzmsh, taxcardMotor.jkzmsh)
                && CompareSring(applyMotor.sjdh, taxcardMotor.sjdh) && CompareSring(applyMotor.hgzh, taxcardMotor.hgzh)
                && CompareSring(applyMotor.dunwei, taxcardMotor.dunwei) && CompareSring(applyMotor.xcrs, taxcardMotor.xcrs)
                && Math.Abs(applydata.hjje - taxcarddata.hjje) < 0.01 && Math.Abs(applydata.hjse - taxcarddata.hjse) < 0.01
                && CompareSring(applydata.zjhm, taxcarddata.zjhm)
                && CompareSring(applydata.items[0].xmmc, taxcarddata.items[0].xmmc) && CompareSring(applydata.items[0].ggxh, taxcarddata.items[0].ggxh)
                ;
            return flag;
        }
    }
}
