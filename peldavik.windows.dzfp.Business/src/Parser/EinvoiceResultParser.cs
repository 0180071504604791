/*
 * Turns an XML reply string into a TaxMechResult. It parses the text with XDocument and copies
 * eleven named values, BZ through RETURNMSG, into the matching properties through
 * XmlHelper.GetValueOfAutoEinvoiceXml. Null or empty content gives null rather than an empty
 * result. When the returned message equals the literal "退出批量开具", all eleven values are read again
 * with XmlHelper.GetValueOfAutoFirstXml and replace the first set, so the caller gets a single
 * result whichever lookup applies.
 */
using System.Xml.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
 
namespace peldavik.windows.dzfp.Business.Parser
{
    public class EinvoiceResultParser : ITaxResultParser<TaxMechResult>
    {
        public TaxMechResult DoParser(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }
            // Malformed XML makes XDocument.Parse throw, and there is no catch in this method, so
            // the exception reaches the caller.
            XDocument doc = XDocument.Parse(content);
            TaxMechResult result = new TaxMechResult();
            result.Bz = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "BZ");
            result.Ewm = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "EWM");
            result.FpDm = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "FP_DM");
            result.FpHm = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "FP_HM");
            result.FpMw = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "FP_MW");
            result.Fpqqlsh = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "FPQQLSH");
            result.Jqbh = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "JQBH");
            result.Jym = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "JYM");
            result.Kprq = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "KPRQ");
            result.Returncode = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "RETURNCODE");
            result.Returnmsg = XmlHelper.GetValueOfAutoEinvoiceXml(doc, "RETURNMSG");

            // String.Equals is ordinal, so only an exact match of the whole message switches to
            // the second lookup. The first-pass values are then fully overwritten, including
            // Returncode and Returnmsg themselves.
            if (result.Returnmsg.Equals("退出批量开具"))
            {
                result.Bz = XmlHelper.GetValueOfAutoFirstXml(doc, "BZ");
                result.Ewm = XmlHelper.GetValueOfAutoFirstXml(doc, "EWM");
                result.FpDm = XmlHelper.GetValueOfAutoFirstXml(doc, "FP_DM");
                result.FpHm = XmlHelper.GetValueOfAutoFirstXml(doc, "FP_HM");
                result.FpMw = XmlHelper.GetValueOfAutoFirstXml(doc, "FP_MW");
                result.Fpqqlsh = XmlHelper.GetValueOfAutoFirstXml(doc, "FPQQLSH");
                result.Jqbh = XmlHelper.GetValueOfAutoFirstXml(doc, "JQBH");
                result.Jym = XmlHelper.GetValueOfAutoFirstXml(doc, "JYM");
                result.Kprq = XmlHelper.GetValueOfAutoFirstXml(doc, "KPRQ");
                result.Returncode = XmlHelper.GetValueOfAutoFirstXml(doc, "RETURNCODE");
                result.Returnmsg = XmlHelper.GetValueOfAutoFirstXml(doc, "RETURNMSG");
            }
            return result;
        }
    }
}
