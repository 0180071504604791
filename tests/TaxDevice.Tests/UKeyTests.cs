/*
 * Tests the tax UKey against YYTK.ini: issuing, stock, offline counting and upload, reading back,
 * printing, voiding, and both password checks. Init passes the cert password, skpkl and a storage
 * directory. The missing-directory case shows that a storage failure still surfaces the issued
 * invoice.
 */
using System;
using System.IO;
using System.Linq;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

namespace peldavik.windows.dzfp.TaxDevice.Tests
{
    /// <summary>
    /// 税务UKey：开票、作废、库存、离线、口令校验
    /// </summary>
    public class UKeyTests : IDisposable
    {
        private readonly DeviceHome home = new DeviceHome();
        private readonly UKey ukey = new UKey();

        public UKeyTests()
        {
            home.WriteUKey();
        }

        public void Dispose()
        {
            home.Dispose();
        }

        private void Init(string directory)
        {
            // The directory is where issued invoices are stored. If it does not exist, OpenInvoice
            // throws DatabaseException, as the second test expects.
            ukey.InitSetting(new TaxCardSetting(DeviceHome.CertPassword, DeviceHome.Skpkl) { directory = directory });
        }

        [Fact]
        public void IssueVoidStockAndOffline()
        {
            Init(home.Folder);

            var fp = ukey.OpenInvoice(DeviceHome.Request(FPLX.PT, "购方丙", "200.00", "26.00", "4"), FPLX.FP_ZZS_PT);

            Assert.Equal("3200201130", fp.FPDM);
            Assert.Equal("00001001", fp.FPHM);
            Assert.Equal("537100000008", fp.JQBH);
            var item = Assert.Single(fp.MXXX);
            Assert.Equal(4, item.xmsl);
            Assert.Equal(200, item.xmje);
            Assert.Equal(0.13, item.sl);

            Assert.Equal("00001002", ukey.GetCurFpInfo(FPLX.FP_ZZS_PT).InvNum);
            var stock = ukey.GetFpStock().Single(v => v.FPDM == "3200201130");
            Assert.Equal("00001002", stock.FPHMStart);
            Assert.Equal(49, stock.RemainNums);
            Assert.Equal(new DateTime(2024, 1, 5), stock.PurchaseDate);

            // Offline hours come from offlineHours=24. The single issued invoice counts as
            // offline, with number 1001 and amount 200. StartUpload must bring the count back to
            // 0.
            Assert.True(ukey.IsHasOfflineTime);
            Assert.Equal(24, ukey.GetOffLineTime(FPLX.FP_ZZS_PT));
            Assert.Equal(1, ukey.GetOfflineInvoiceNum());
            Assert.Equal(1001u, ukey.GetFirstOffLineInv(FPLX.FP_ZZS_PT).InvNo);
            Assert.Equal(200, ukey.GetOfflineInvAmout(FPLX.FP_ZZS_PT).InvAmount);
            ukey.StartUpload();
            Assert.Equal(0, ukey.GetOfflineInvoiceNum());

            Assert.Equal(fp.JYM, ukey.GetFpFromDevice(fp.FPDM, fp.FPHM, FPLX.FP_ZZS_PT).JYM);
            ukey.PrintInvioce(FPLX.FP_ZZS_PT, fp.FPDM, fp.FPHM);
            Assert.True(ukey.WasteInvioce(FPLX.FP_ZZS_PT, fp.FPDM, fp.FPHM));
            Assert.False(ukey.WasteInvioce(FPLX.FP_ZZS_PT, fp.FPDM, fp.FPHM));
        }

        [Fact]
        public void IssuedButNotStoredKeepsInvoice()
        {
            Init(Path.Combine(home.Folder, "missing"));

            // The exception carries the issued invoice (code, type), so a caller can keep it even
            // though storing failed.
            var ex = Assert.Throws<DatabaseException>(() => ukey.OpenInvoice(DeviceHome.Request(FPLX.ZY, "购方丁", "50.00", "6.50", "1"), FPLX.FP_ZZS_ZY));

            Assert.Equal("3200201140", ex.Fpxx.FPDM);
            Assert.Equal(FPLX.FP_ZZS_ZY, ex.Fpxx.Fplx);
        }

        [Fact]
        public void PasswordsChecked()
        {
            string msg;
            Assert.Equal(CheckPassword.Passwrod_error, ukey.CheckSKPKL("11111111", out msg));
            // A failed skpkl check leaves SKPKL null. Only a successful check stores it and
            // exposes the taxpayer id.
            Assert.Null(ukey.SKPKL);
            Assert.Equal(CheckPassword.Sussess, ukey.CheckSKPKL(DeviceHome.Skpkl, out msg));
            Assert.Equal(DeviceHome.Skpkl, ukey.SKPKL);
            Assert.Equal(DeviceHome.UKeyNsrsbh, ukey.Nsrsbh);

            Assert.Equal(CheckPassword.Sussess, ukey.CheckCertPwd(DeviceHome.CertPassword, DeviceHome.Skpkl, out msg));
            Assert.Equal(CheckPassword.Passwrod_error, ukey.CheckCertPwd("00000000", DeviceHome.Skpkl, out msg));
        }
    }
}
