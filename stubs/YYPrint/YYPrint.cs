// 代替品：BW开票软件的发票打印组件 YYPrint。这里没有打印机：每次打印把打印机名、边距和票面要素
// 写成一行，追加到打印队列文件（环境变量 YYPRINT_SPOOL，默认 /tmp/yyprint_spool.txt）。
using System;
using System.IO;
using System.Xml;

namespace YYPrint
{
    public enum SBLX
    {
        税控盘
    }

    public static class PrintConfig
    {
        public static string PrinterName;
        public static float Left;
        public static float Top;
    }

    /// <summary>
    /// 票面：由发票查询(FPCX)返回的xml生成
    /// </summary>
    public class Fpxx
    {
        internal string form;
        internal string fplxdm;
        internal string fpdm;
        internal string fphm;
        internal string jshj;

        private static Fpxx create(string form, string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            Func<string, string> v = name =>
            {
                XmlNode node = doc.SelectSingleNode("business/body/output/" + name);
                return node == null ? string.Empty : node.InnerText;
            };
            var fpxx = new Fpxx() { form = form, fplxdm = v("fplxdm"), fpdm = v("fpxx/group/fpdm"), fphm = v("fpxx/group/fphm"), jshj = v("fpxx/group/jshj") };
            if (string.IsNullOrEmpty(fpxx.fpdm) || string.IsNullOrEmpty(fpxx.fphm))
            {
                throw new Exception("打印数据中没有发票代码或号码");
            }
            return fpxx;
        }

        public static Fpxx CreateFpxx(string xml, SBLX sblx)
        {
            return create("FP", xml);
        }

        public static Fpxx CreateJdcFpxx(string xml, string skpbh, SBLX sblx)
        {
            return create("JDC", xml);
        }

        public static Fpxx CreateEscFpxx(string xml, string skpbh, SBLX sblx)
        {
            return create("ESC", xml);
        }

        internal void Spool(string kind)
        {
            string spool = Environment.GetEnvironmentVariable("YYPRINT_SPOOL");
            File.AppendAllText(string.IsNullOrEmpty(spool) ? Path.Combine(Path.GetTempPath(), "yyprint_spool.txt") : spool,
                string.Join("\t", PrintConfig.PrinterName, PrintConfig.Left, PrintConfig.Top, kind, form, fplxdm, fpdm, fphm, jshj) + Environment.NewLine);
        }
    }

    public static class FPPrint
    {
        public static void PrintFp(Fpxx f)
        {
            f.Spool("FP");
        }
    }

    public static class QDPrint
    {
        public static void PrintFp(Fpxx f)
        {
            f.Spool("QD");
        }
    }
}
