/*
 * Adapts a YYTCSvr YYTaxCard to the AbstractTaxDevice contract. Calls for the current invoice code
 * and number, issuing, printing, voiding and upload are routed to the card method for each invoice
 * type. Results are converted into this namespace's Fpxx and CurrentFPDMHM. InitSetting must run
 * before any card-backed call, because it creates the card object those calls dereference.
 */
using System;
using System.Collections.Generic;
using YYTCSvr;

namespace peldavik.windows.dzfp.TaxDevice
{
    public class HXServerKey : AbstractTaxDevice
    {
        /// <summary>
        /// Every card operation dereferences this field, so InitSetting must run before any card
        /// call.
        /// </summary>
        private YYTaxCard yytaxCard;

        public override string Nsrsbh
        {
            get { throw new NotImplementedException(); }
        }

        public override string TaxSoftFolder
        {
            get { throw new NotImplementedException(); }
        }

        public override string TaxDeviceID
        {
            get { throw new NotImplementedException(); }
        }

        public override string TaxCardSettingId
        {
            get { throw new NotImplementedException(); }
        }

        public override string SKPBH
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Builds a fresh card object without reading the setting argument. Calling it again
        /// replaces the earlier card, so later calls go to the new instance.
        /// </summary>
        public override void InitSetting(TaxCardSetting setting)
        {
            yytaxCard = new YYTaxCard();
        }

        /// <summary>
        /// The as-cast returns null for a null argument or any type other than YYTCSvr.Fpxx, and
        /// this method then returns null. Only seven fields are copied; the rest keep their
        /// defaults (null strings, zero JE and SE, default Fplx). Convert.ToDateTime turns a null
        /// kprq into DateTime.MinValue, and throws FormatException for text that cannot be parsed.
        /// </summary>
        public override Fpxx ConvertToFpxx<T>(T t)
        {
            YYTCSvr.Fpxx temp = t as YYTCSvr.Fpxx;
            if (temp == null)
                return null;
            return new Fpxx()
            {
                FPDM = temp.fpdm,
                FPHM = temp.fphm,
                FPMW = temp.mw,
                BZ = temp.bz,
                JQBH = temp.jqbh,
                JYM = temp.jym,
                KPRQ = Convert.ToDateTime(temp.kprq)
            };
        }

        public override string DownloadXXB(DateTime beginDate, DateTime endDate, string xxbbh)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Picks the card query by invoice type. ZZSZYFP goes to GetCurFpInfoDZ. ZZSPTFP and JSFP
        /// share GetCurFpInfoPT. ZZSHYFP and CPYZYFP share GetCurFpInfoZY.
        /// </summary>
        public override TaxDevice.CurrentFPDMHM GetCurFpInfo(Contract.Models.FPLX fplx)
        {
            // This starting value is overwritten in the three supported branches; only the final
            // else branch keeps it.
            InvCodeNum invCodeNum = new InvCodeNum();
            if (Contract.Models.FPLX.FPLX_ZZSZYFP == fplx)
            {
                invCodeNum = yytaxCard.GetCurFpInfoDZ();
            }
            else if (Contract.Models.FPLX.FPLX_ZZSPTFP == fplx || Contract.Models.FPLX.FPLX_JSFP == fplx)
            {
                invCodeNum = yytaxCard.GetCurFpInfoPT();
            }
            else if (Contract.Models.FPLX.FPLX_ZZSHYFP == fplx || Contract.Models.FPLX.FPLX_CPYZYFP == fplx)
            {
                invCodeNum = yytaxCard.GetCurFpInfoZY();
            }
            else
            {
                // Any other type gets empty strings instead of an exception. The padding setters
                // leave empty values as they are, so the result has an empty code and number.
                invCodeNum.InvNum = string.Empty;
                invCodeNum.InvTypeCode = string.Empty;
            }
            return YYTCSvrInvcodeConvert(invCodeNum);
        }

        /// <summary>
        /// Copying through the CurrentFPDMHM setters normalizes the values. For example, number
        /// "123" becomes "00000123". Code "1100" (length 4, at most 10) becomes "0000001100". An
        /// 11-character code is padded to 12, and longer codes are kept unchanged.
        /// </summary>
        private CurrentFPDMHM YYTCSvrInvcodeConvert(InvCodeNum invCodeNum)
        {
            return new TaxDevice.CurrentFPDMHM()
            {
                InvNum = invCodeNum.InvNum,
                InvTypeCode = invCodeNum.InvTypeCode,
                EndNum = invCodeNum.EndNum
            };
        }

        public override List<InvVolumeApp> GetFpStock()
        {
            throw new NotImplementedException();
        }

        public override string GetJspbh()
        {
            throw new NotImplementedException();
        }

        public override int GetKpNo()
        {
            throw new NotImplementedException();
        }

        public override string GetSeed(string password)
        {
            throw new NotImplementedException();
        }

        public override string GetTaxCode()
        {
            throw new NotImplementedException();
        }

        public override string GetTaxDeviceNum()
        {
            throw new NotImplementedException();
        }

        public override bool Init(string data, string password)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Issues the invoice described by xml on the card and returns it converted by
        /// ConvertToFpxx. Only ZZSZYFP, ZZSPTFP and ZZSHYFP are handled.
        /// </summary>
        public override Fpxx OpenInvoice(string xml, Contract.Models.FPLX fplx)
        {
            // The initial object is always replaced by a card result or left behind by a thrown
            // exception.
            YYTCSvr.Fpxx fpxx = new YYTCSvr.Fpxx();
            try
            {
                switch (fplx)
                {
                    case Contract.Models.FPLX.FPLX_ZZSZYFP:
                        fpxx = yytaxCard.InvoiceDZ(xml);
                        break;
                    case Contract.Models.FPLX.FPLX_ZZSPTFP:
                        fpxx = yytaxCard.InvoicePT(xml, false);
                        break;
                    case Contract.Models.FPLX.FPLX_ZZSHYFP:
                        fpxx = yytaxCard.InvoiceZY(xml, false);
                        break;
                    // The vehicle and used-car types share the default branch with every other
                    // unlisted type, JSFP and CPYZYFP included. All of them throw a plain
                    // Exception.
                    case Contract.Models.FPLX.FPLX_JDCSCFP:
                    case Contract.Models.FPLX.FPLX_ESCFP:
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx.ToString());
                }
            }
            catch (DataBaseException ex)
            {
                DatabaseException databaseException = new DatabaseException(ex.Message);
                databaseException.Fpxx = ConvertToFpxx<YYTCSvr.Fpxx>(ex.Fp);
                throw databaseException;
            }
            return ConvertToFpxx<YYTCSvr.Fpxx>(fpxx);
        }


        /// <summary>
        /// Only ZZSPTFP and ZZSHYFP reach a print call. ZZSZYFP, which OpenInvoice can issue, falls
        /// to the throwing branch here, like the other listed and unlisted types.
        /// </summary>
        public override void PrintInvioce(Contract.Models.FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case Contract.Models.FPLX.FPLX_ZZSPTFP:
                    yytaxCard.PrintPTFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.FPLX_ZZSHYFP:
                    yytaxCard.PrintZYFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.FPLX_JSFP:
                case Contract.Models.FPLX.FPLX_CPYZYFP:
                case Contract.Models.FPLX.FPLX_ZZSZYFP:
                case Contract.Models.FPLX.FPLX_JDCSCFP:
                case Contract.Models.FPLX.FPLX_ESCFP:
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.ToString());
            }
        }

        public override void RepairFp(string fpdm, string fphm, DateTime kprq)
        {
            throw new NotImplementedException();
        }

        public override void StartUpload()
        {
            throw new NotImplementedException();
        }

        public override void StopUpload()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Passes the xml straight to the card and returns its reply string unchanged.
        /// </summary>
        public override string UploadXXB(string xml)
        {
            return yytaxCard.UploadXXB(xml);
        }

        /// <summary>
        /// Returns the card's result for the void. JSFP shares WastePT with ZZSPTFP, and ZZSHYFP
        /// uses WasteZY. CPYZYFP throws its own message, and every remaining type throws the
        /// generic one.
        /// </summary>
        public override bool WasteInvioce(Contract.Models.FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case Contract.Models.FPLX.FPLX_JSFP:
                case Contract.Models.FPLX.FPLX_ZZSPTFP:
                    return yytaxCard.WastePT(fpdm, fphm);
                case Contract.Models.FPLX.FPLX_ZZSHYFP:
                    return yytaxCard.WasteZY(fpdm, fphm);
                case Contract.Models.FPLX.FPLX_CPYZYFP:
                    throw new Exception("成品油专用发票不能作废");
                case Contract.Models.FPLX.FPLX_JDCSCFP:
                case Contract.Models.FPLX.FPLX_ESCFP:
                case Contract.Models.FPLX.FPLX_ZZSZYFP:
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.ToString());
            }
        }

        public override CheckPassword CheckSKPKL(string skpkl, out string retMsg)
        {
            throw new NotImplementedException();
        }

        public override CheckPassword CheckCertPwd(string certpwd, string skpkl, out string retMsg)
        {
            throw new NotImplementedException();
        }

        public override Fpxx GetFpFromDevice(string fpdm, string fphm, Contract.Models.FPLX fplx)
        {
            throw new NotImplementedException();
        }

        public override bool IsInited()
        {
            throw new NotImplementedException();
        }

        public override int GetOffLineTime(Contract.Models.FPLX fplx)
        {
            throw new NotImplementedException();
        }

        public override DateTime GetDeviceTime()
        {
            throw new NotImplementedException();
        }

        public override InvSimpleDetail GetFirstOffLineInv(Contract.Models.FPLX fplx)
        {
            throw new NotImplementedException();
        }

        public override OfflineInvAmount GetOfflineInvAmout(Contract.Models.FPLX fplx)
        {
            throw new NotImplementedException();
        }

        public override void PrintQD(Contract.Models.FPLX fplx, string fpdm, string fphm)
        {
            throw new NotImplementedException();
        }

        public override int GetOffLineTime()
        {
            throw new NotImplementedException();
        }

        public override InvSimpleDetail GetFirstOffLineInv()
        {
            throw new NotImplementedException();
        }

        public override void CancelXXB(string xxbbh)
        {
            throw new NotImplementedException();
        }

        public override SwjgInfo GetSwjgdm(string capwd)
        {
            throw new NotImplementedException();
        }

        public override void SetSoftFolder(string softfolder)
        {
            throw new NotImplementedException();
        }

        public override int GetOfflineInvoiceNum()
        {
            throw new NotImplementedException();
        }
    }
}
