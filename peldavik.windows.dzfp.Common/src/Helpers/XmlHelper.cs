/*
 * Gets the text of one element, found by tag at any depth, taking either the first or the last
 * match.
 */
using System.Linq;
using System.Xml.Linq;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 读取开票软件返回的电子发票结果xml（business/RESPONSE_COMMON_FPKJ，批量开具时有多个结果）
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// 最后一个结果中节点的值，没有时为null
        /// </summary>
        public static string GetValueOfAutoEinvoiceXml(XDocument doc, string tag)
        {
            // With one result, the first and last matches are the same; with several, this returns
            // the final result's value.
            return doc.Descendants(tag).LastOrDefault()?.Value;
        }

        /// <summary>
        /// 第一个结果中节点的值（批量开具退出时，最后一个结果只是“退出批量开具”），没有时为null
        /// </summary>
        public static string GetValueOfAutoFirstXml(XDocument doc, string tag)
        {
            return doc.Descendants(tag).FirstOrDefault()?.Value;
        }
    }
}
