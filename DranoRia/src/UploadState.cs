/*
 * Parses a result XML string into this object's fields. skpbh and nsrsbh come from attributes on
 * business/body, and each business/body/group becomes one dictionary built from the name and value
 * attributes of its data elements. Each Load call replaces groupList with a new list.
 */
using System.Collections.Generic;
using System.Xml;

namespace DranoRia
{
    /// <summary>
    /// 抄税结果状态
    /// </summary>
    internal class UploadState
    {
        /// <summary>
        /// 税控设备号
        /// </summary>
        internal string skpbh;
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        internal string nsrsbh;
        /// <summary>
        /// 抄税上传结果成功发票列表
        /// </summary>
        internal List<Dictionary<string, string>> groupList;
        /// <summary>
        /// 加载xml
        /// </summary>
        /// <param name="xml">状态文件</param>
        internal void Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, LoadXml does not resolve external entities or DTDs.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlNode cspjNode = doc.SelectSingleNode("business/body");
            // business/body must exist and carry skph and nsrsbh attributes; otherwise a
            // NullReferenceException is thrown.
            this.skpbh = cspjNode.Attributes["skph"].Value;
            this.nsrsbh = cspjNode.Attributes["nsrsbh"].Value;

            XmlNodeList groupNodeList = doc.SelectNodes("business/body/group");
            this.groupList = new List<Dictionary<string, string>>();
            foreach (XmlNode groupNode in groupNodeList)
            {
                XmlNodeList nodeList = groupNode.SelectNodes("data");
                Dictionary<string, string> dataDict = new Dictionary<string, string>();
                foreach (XmlNode dataNode in nodeList)
                {
                    string key = dataNode.Attributes["name"].Value;
                    string value = dataNode.Attributes["value"].Value;
                    // Add throws on a repeated name within one group, so names must be unique per
                    // group, and every data element needs both a name and a value attribute.
                    dataDict.Add(key, value);
                }
                groupList.Add(dataDict);
            }
        } 
    }
}
