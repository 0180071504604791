/*
 * Wraps each request to the tax bureau server in a GBK, Base64 tripPackage and posts it through
 * NisecSslNet with the certificate password. DoUpload runs a loop between the tax device and the
 * server: it reads pending invoices from the device, posts them, and writes the server's DATA
 * reply back to the device. The HZXXBSC, HZXXBXZ, HZXXBCX and CJHCX calls are single posts. Those
 * routed through check turn a CODE other than 0000 into an exception, while UploadXXB and
 * DownloadXXB hand the raw reply to the caller.
 */
using System;
using System.Text;
using System.Xml;

namespace EVNOLIO
{
    /// <summary>
    /// 与税局服务器交互（NisecSslNet）：离线发票上传、红字信息表上传/下载/撤销、车架号查验
    /// </summary>
    internal class FPUpload
    {
        /// <summary>
        /// Set only through CreateInstance. _skpxx supplies the nsrsbh, skpbh and fplxdm list used
        /// by every request.
        /// </summary>
        private SKPXXCX _skpxx;
        private string _password;
        private string _certPassword;

        internal static FPUpload CreateInstance(SKPXXCX skpxx, string password, string certPassword)
        {
            return new FPUpload() { _skpxx = skpxx, _password = password, _certPassword = certPassword };
        }

        /// <summary>
        /// 报文：tripPackage，业务内容为GBK编码的Base64
        /// </summary>
        private string post(string interfaceCode, string content, bool large = false)
        {
            // The business XML is encoded to GBK bytes and then to Base64, so non-ASCII text
            // travels inside the outer XML as plain ASCII.
            string tripPackage = string.Format("<?xml version=\"1.0\" encoding=\"gbk\"?><tripPackage><interfaceCode>{0}</interfaceCode><nsrsbh>{1}</nsrsbh><skpbh>{2}</skpbh><businessContent>{3}</businessContent></tripPackage>",
                interfaceCode, _skpxx.nsrsbh, _skpxx.skpbh, Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes(content)));
            // The large flag selects the DownloadXXB wrapper, and only DownloadXXB passes it;
            // every other call goes through PostFileWrapper.
            return large ? NisecSslNet.PostFileWrapper_DownloadXXB(_certPassword, tripPackage) : NisecSslNet.PostFileWrapper(_certPassword, tripPackage);
        }

        /// <summary>
        /// 返回FPXT/OUTPUT，CODE不为0000时抛出MESS
        /// </summary>
        private static XmlNode check(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNode output = doc.SelectSingleNode("FPXT/OUTPUT");
            // Any CODE other than the exact string 0000 raises an Exception carrying MESS. A reply
            // lacking FPXT/OUTPUT, CODE or MESS fails with a NullReferenceException instead.
            if (output.SelectSingleNode("CODE").InnerText != "0000")
            {
                throw new Exception(output.SelectSingleNode("MESS").InnerText);
            }
            return output;
        }

        /// <summary>
        /// 逐个票种逐张读取未上传发票（FPSC czlx 0），上传后把回执写回税控盘（czlx 1）
        /// </summary>
        internal void DoUpload()
        {
            foreach (string fplxdm in Util.SplitByLength(_skpxx.fplxdm, 3))
            {
                FPSC fpsc;
                // Each pass asks the device for the next batch of this type, and the loop ends
                // only when a read reports fpzs of 0. If the server rejects a batch, check throws
                // and the remaining types are not processed.
                while ((fpsc = FPSC.Operate(_skpxx.nsrsbh, _skpxx.skpbh, _password, fplxdm, "1", "0", _certPassword)).fpzs > 0)
                {
                    XmlNode output = check(post("FPSC", fpsc.fpmx));

                    Skpc skpc = new Skpc("FPSC", "发票上传");
                    skpc.AddNode("nsrsbh", _skpxx.nsrsbh);
                    skpc.AddNode("skpbh", _skpxx.skpbh);
                    skpc.AddNode("skpkl", _password);
                    skpc.AddNode("fplxdm", fplxdm);
                    skpc.AddNode("fpzs", fpsc.fpzs.ToString());
                    skpc.AddNode("czlx", "1");
                    // The server's DATA text is passed back unchanged as fpmx with czlx 1,
                    // together with the same fpzs that was read.
                    skpc.AddNode("fpmx", output.SelectSingleNode("DATA").InnerText);
                    skpc.Operate();
                }
            }
        }

        internal string UploadXXB(string xml)
        {
            return post("HZXXBSC", xml);
        }

        internal string DownloadXXB(string begin, string end, string xxbbh)
        {
            return post("HZXXBXZ", string.Format("<FPXT><INPUT><NSRSBH>{0}</NSRSBH><TKRQ_Q>{1}</TKRQ_Q><TKRQ_Z>{2}</TKRQ_Z><XXBBH>{3}</XXBBH></INPUT></FPXT>",
                _skpxx.nsrsbh, begin, end, xxbbh), true);
        }

        internal void CancelXXB(string xxbbh)
        {
            check(post("HZXXBCX", string.Format("<FPXT><INPUT><NSRSBH>{0}</NSRSBH><XXBBH>{1}</XXBBH></INPUT></FPXT>", _skpxx.nsrsbh, xxbbh)));
        }

        /// <summary>
        /// 车架号查验：合格证号,发动机号,车辆类型,加密明细
        /// </summary>
        internal string[] CheckCjh(string clsbdh)
        {
            XmlNode output = check(post("CJHCX", string.Format("<FPXT><INPUT><NSRSBH>{0}</NSRSBH><CLSBDH>{1}</CLSBDH></INPUT></FPXT>", _skpxx.nsrsbh, clsbdh)));
            // DATA is split on commas. Fewer than four parts throws, and any extra parts are
            // returned as they are.
            string[] array = output.SelectSingleNode("DATA").InnerText.Split(',');
            if (array.Length < 4)
            {
                throw new Exception("车架号查验返回信息不完整：" + clsbdh);
            }
            return array;
        }
    }
}
