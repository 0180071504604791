/*
 * Tests YYTaxDevice against the disk set up by BwDeviceFixture. The tests cover device info,
 * licence and password checks, issuing electronic, paper and vehicle invoices, reading them back,
 * voiding, stock counts, offline upload, printing and red-letter forms. All tests share one
 * fixture, so numbers and stock move on from test to test. Each test therefore compares before and
 * after instead of expecting set values, and uses djbh for new document numbers. Results are
 * checked through the device and in the tax software database that bwDb reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using EVNOLIO.Print;
using YYSqlite;

namespace EVNOLIO.Tests
{
    /// <summary>
    /// BW税控盘经 YYTaxDevice（BWTaxCard 的调用方式）对 skpc/NisecSslNet 代替品
    /// </summary>
    public class YYTaxDeviceTests : IClassFixture<BwDeviceFixture>
    {
        private readonly BwDeviceFixture fx;
        private YYTaxDevice device { get { return fx.Device; } }

        public YYTaxDeviceTests(BwDeviceFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Produces "DJ" plus the first 16 hex digits of a GUID, giving an 18-character document
        /// number.
        /// </summary>
        private static string djbh()
        {
            return "DJ" + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>开票软件数据库里的一列</summary>
        private string bwDb(string sql)
        {
            // Queries the tax software database under Dir/bw. Returns the first column of the
            // first row, or null when no row matches.
            var table = Sqlite3.GetJdcData(Path.Combine(fx.Dir, "bw"), BwDeviceFixture.Nsrsbh, BwDeviceFixture.Skpbh, sql);
            return table.Rows.Count == 0 ? null : Convert.ToString(table.Rows[0][0]);
        }

        [Fact]
        public void DeviceInfo_ComesFromTheDisk()
        {
            Assert.Equal(BwDeviceFixture.Nsrsbh, YYTaxDevice.GetNsrsbh(BwDeviceFixture.Skpkl));
            Assert.False(string.IsNullOrEmpty(YYTaxDevice.GetSwjgInfo(BwDeviceFixture.Skpkl).MC));
            // The device clock must be within one minute of local time.
            Assert.InRange(device.GetDeviceTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Licence_IsRefusedForTheStandInDevice()
        {
            // Init returns false for this disk. The fixture therefore sets the tax id that Init
            // would have recorded.
            Assert.False(YYTaxDevice.Init("", BwDeviceFixture.Skpkl));
        }

        [Fact]
        public void InvoiceDZ_TakesTheCodeAndNumberTheDiskGave_AndIsSaved()
        {
            // The current electronic code and number are read before issuing, and the issued
            // invoice must take them.
            InvCodeNum cur = device.GetCurFpInfoDZ();
            string dj = djbh();

            Fpxx fp = device.InvoiceDZ(Bills.Dz(dj));

            Assert.Equal(cur.InvTypeCode, fp.fpdm);
            Assert.Equal(cur.InvNum, fp.fphm);
            // The next number is the old one plus one, padded to eight digits, so "00000005"
            // becomes "00000006".
            Assert.Equal((int.Parse(cur.InvNum) + 1).ToString("D8"), device.GetCurFpInfoDZ().InvNum);
            Assert.Equal(20, fp.jym.Length);
            Assert.Equal(64, fp.qmz.Length);
            Assert.Equal(BwDeviceFixture.Skpbh, fp.Skpbh);
            // After issuing, the document number counts as used, and both the header row and the
            // detail row are in the tax software database.
            Assert.True(device.CheckDjbh(dj));
            Assert.Equal(fp.fphm, bwDb($"select fphm from zzs_fpkj where xsdjbh='{dj}'"));
            Assert.Equal("办公用品", bwDb($"select spmc from zzs_fpkj_mx where fpdm='{fp.fpdm}' and fphm='{fp.fphm}'"));
        }

        [Fact]
        public void InvoiceDZ_SameDocumentNumber_IsRefusedBeforeTheDisk()
        {
            string dj = djbh();
            device.InvoiceDZ(Bills.Dz(dj));
            InvCodeNum cur = device.GetCurFpInfoDZ();

            // A repeated document number is refused with 已开过单据号 before the disk is touched, so the
            // current number stays unchanged.
            var ex = Assert.ThrowsAny<Exception>(() => device.InvoiceDZ(Bills.Dz(dj)));

            Assert.Contains("已开过单据号", ex.Message);
            Assert.Equal(cur.InvNum, device.GetCurFpInfoDZ().InvNum);
        }

        [Fact]
        public void InvoiceJDC_FillsTheVehicleFromTheBureauCheck()
        {
            // The bill leaves hgzh and fdjhm empty, and they come back filled from the seeded
            // vehicle record.
            Fpxx fp = device.InvoiceJDC(Bills.Jdc(BwDeviceFixture.Clsbdh));

            Assert.Equal("WCB00012345", fp.hgzh);
            Assert.Equal("FDJ8866", fp.fdjhm);
            Assert.Equal(BwDeviceFixture.Nsrsbh, fp.xfsh);
            Assert.Equal(fp.fphm, bwDb($"select fphm from jdc_fpkj where cjhm='{BwDeviceFixture.Clsbdh}'"));
            // 税局查不到的车不开票
            Assert.ThrowsAny<Exception>(() => device.InvoiceJDC(Bills.Jdc("LSVAA0000E0000000")));
        }

        [Fact]
        public void GetFpFromDevice_ReadsTheIssuedInvoiceBack()
        {
            Fpxx fp = device.InvoiceDZ(Bills.Dz(djbh(), "200.00", "26.00"));

            // Amounts 200.00 and 26.00 read back as the total 226.00.
            Fpxx back = device.GetFpFromDevice(fp.fpdm, fp.fphm, FPLX.DZFP);

            Assert.Equal("购方公司", back.gfmc);
            Assert.Equal("226.00", back.jshj);
            Assert.Equal("办公用品", back.Mxxx[0][SPXX.SPMC]);
            Assert.Equal(fp.KPRQ, back.KPRQ);
            // An unknown number returns null here rather than throwing.
            Assert.Null(device.GetFpFromDevice(fp.fpdm, "99999999", FPLX.DZFP));
        }

        [Fact]
        public void WastePT_VoidsOnTheDiskAndInTheTaxSoftwareDb()
        {
            Fpxx fp = device.InvoicePT(Bills.Pt(djbh()));

            // A void must show status "3" both on the disk and in the tax software database.
            Assert.True(device.WastePT(fp.fpdm, fp.fphm));

            Assert.Equal("3", device.GetFpFromDevice(fp.fpdm, fp.fphm, FPLX.PTFP).fpzt);
            Assert.Equal("3", bwDb($"select fpzt from zzs_fpkj where fpdm='{fp.fpdm}' and fphm='{fp.fphm}'"));
        }

        [Fact]
        public void WastePT_OfARedFlushedInvoice_IsRefused()
        {
            Fpxx blue = device.InvoicePT(Bills.Pt(djbh()));
            // The red invoice references the blue one's code and number.
            Fpxx red = device.InvoicePT(Bills.Pt(djbh(), "-100", "-13", blue.fpdm, blue.fphm));
            Assert.True(red.isRed);

            // A blue invoice that has been red-flushed cannot be voided, and the error says 已被红冲.
            var ex = Assert.ThrowsAny<Exception>(() => device.WastePT(blue.fpdm, blue.fphm));

            Assert.Contains("已被红冲", ex.Message);
        }

        [Fact]
        public void GetFpStock_ListsTheSegmentsAndCountsDown()
        {
            // The "026" segment is measured before and after one electronic invoice is issued. Its
            // remaining count drops by one, and its code stays the same.
            InvVolumeApp before = device.GetFpStock().Single(v => v.fplxdm == "026");

            device.InvoiceDZ(Bills.Dz(djbh()));

            InvVolumeApp after = device.GetFpStock().Single(v => v.fplxdm == "026");
            Assert.Equal(int.Parse(before.syfs) - 1, int.Parse(after.syfs));
            Assert.Equal(before.fpdm, after.fpdm);
            Assert.False(string.IsNullOrEmpty(after.dzkpxe));
            // Four distinct type codes are listed, matching the four seeded segments.
            Assert.Equal(4, device.GetFpStock().Select(v => v.fplxdm).Distinct().Count());
        }

        [Fact]
        public void Upload_SendsOfflineInvoices_AndTheDiskThenRefusesToVoid()
        {
            Fpxx fp = device.InvoicePT(Bills.Pt(djbh()));
            // A newly issued paper invoice counts as offline until it is uploaded.
            Assert.True(device.GetOfflineFpNum() > 0);

            // After the upload the offline count is 0, scbz reads "1", and a void is refused with
            // 已报税不能作废.
            FPUpload.CreateInstance(SKPXXCX.Operate(BwDeviceFixture.Skpkl), BwDeviceFixture.Skpkl, BwDeviceFixture.CertPassword).DoUpload();

            Assert.Equal(0, device.GetOfflineFpNum());
            Assert.Equal("1", device.GetFpFromDevice(fp.fpdm, fp.fphm, FPLX.PTFP).scbz);
            var ex = Assert.ThrowsAny<Exception>(() => device.WastePT(fp.fpdm, fp.fphm));
            Assert.Contains("已报税不能作废", ex.Message);
        }

        [Fact]
        public void PrintPTFP_GoesToTheConfiguredPrinter()
        {
            Fpxx fp = device.InvoicePT(Bills.Pt(djbh()));

            device.PrintPTFP(fp.fpdm, fp.fphm);

            string line = File.ReadAllLines(fx.Spool).Last();
            // The first eight tab-separated fields of the last spool line are the PT printer name,
            // the margins 2.5 and 1, two "FP" fields, type "007", and the code and number.
            Assert.Equal(new[] { "PT打印机", "2.5", "1", "FP", "FP", "007", fp.fpdm, fp.fphm }, line.Split('\t').Take(8));
            // 未配置机动车发票打印机
            Assert.ThrowsAny<Exception>(() => device.PrintJDCFP(fp.fpdm, fp.fphm));
        }

        [Fact]
        public void CheckSkpkl_TellsLengthAndWrongPasswordApart()
        {
            string msg;
            // Both a four-character password and a wrong eight-character one return skpkl_error.
            // Only the message tells a length error from a wrong password.
            Assert.Equal(CheckPasswordResult.Success, YYTaxDevice.CheckSkpkl(BwDeviceFixture.Skpkl, out msg));
            Assert.Equal(CheckPasswordResult.skpkl_error, YYTaxDevice.CheckSkpkl("1234", out msg));
            Assert.Equal("税控盘密码长度错误", msg);
            Assert.Equal(CheckPasswordResult.skpkl_error, YYTaxDevice.CheckSkpkl("87654321", out msg));
            Assert.Equal("税控盘密码错误", msg);
        }

        [Fact]
        public void CheckCertPassword_VerifiesTheCertificate()
        {
            string msg;
            Assert.Equal(CheckPasswordResult.Success, YYTaxDevice.CheckCertPassword(BwDeviceFixture.Skpkl, BwDeviceFixture.CertPassword, out msg));
            // A wrong certificate password returns cert_error.
            Assert.Equal(CheckPasswordResult.cert_error, YYTaxDevice.CheckCertPassword(BwDeviceFixture.Skpkl, "00000000", out msg));
        }

        [Fact]
        public void RedLetterForm_UploadDownloadCancel()
        {
            // The upload returns XML with CODE 0000, StatusDM TZD0000 and a ReqBillNo.
            string up = device.UploadXXB("<FPXT><INPUT><RedInvReqBill><TypeCode>3200194130</TypeCode><TypeNum>00000001</TypeNum><BuyerName>购方公司</BuyerName></RedInvReqBill></INPUT></FPXT>");
            var doc = new XmlDocument();
            doc.LoadXml(up);
            Assert.Equal("0000", doc.SelectSingleNode("FPXT/OUTPUT/CODE").InnerText);
            Assert.Equal("TZD0000", doc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/StatusDM").InnerText);
            string no = doc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/ReqBillNo").InnerText;

            // The form number is listed by DownloadXXB until CancelXXB removes it. A second cancel
            // of the same number throws.
            Assert.Contains(no, device.DownloadXXB("", "", no));

            device.CancelXXB(no);
            Assert.DoesNotContain(no, device.DownloadXXB("", "", no));
            Assert.ThrowsAny<Exception>(() => device.CancelXXB(no));
        }
    }
}
