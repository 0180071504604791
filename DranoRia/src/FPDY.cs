/*
 * Prints one invoice through Skpc. The request names the terminal, type code, invoice code and
 * number, print kind, print mode and printer. Before the request runs, the printer name is written
 * to printer.xml under the application base directory, either creating the file or replacing its
 * PrinterName text.
 */
using System;
using System.Xml;
using System.IO;

namespace DranoRia
{
    internal class FPDY
    {
        internal static void Operate(string kpzdbs, string fplxdm, string fpdm, string fphm, string printerName, bool isQD = false)
        {
            var skpc = new Skpc("20004", "发票打印");
            skpc.AddNode("kpzdbs", kpzdbs);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("fpdm", fpdm);
            skpc.AddNode("fphm", fphm);
            if (isQD)
            {
                skpc.AddNode("dylx", "1");
            }
            else
            {
                skpc.AddNode("dylx", "0");
            }
            skpc.AddNode("dyfs", "2");
            skpc.AddNode("printername", printerName);
            // The name is saved before Operate, so it stays stored even if printing then fails.
            savePrinterName(printerName);
            skpc.Operate();
        }

        static void savePrinterName(string printername)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var filename = "_SKSClog\\printer.xml";
            var path = Path.Combine(dir, filename);

            // An existing file must contain business/body/PrinterName, or the assignment below
            // throws a null reference. Creating the file needs the _SKSClog folder to exist
            // already.
            if (File.Exists(path))
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                var printNamenode = doc.SelectSingleNode("business/body/PrinterName");
                printNamenode.InnerText = printername;
                doc.Save(path);
            }
            else
            {
                // Escape keeps characters such as < or & in the printer name from breaking the
                // written XML.
                var content = string.Format("<?xml version=\"1.0\" encoding=\"gbk\"?><business id=\"2016\" comment=\"发票打印\"><body><PrinterName>{0}</PrinterName></body></business>", System.Security.SecurityElement.Escape(printername));
                File.WriteAllText(path, content, System.Text.Encoding.GetEncoding("gbk"));
            }
        }
    }
}
