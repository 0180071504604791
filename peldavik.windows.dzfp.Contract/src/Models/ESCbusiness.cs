/*
 * Maps a used-car invoice request, whose root element is business and which holds one body
 * element, onto objects for XmlSerializer.
 */
using System.Xml.Serialization;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 二手车开票申请报文，根节点同 business
    /// </summary>
    [XmlRoot("business")]
    public class ESCbusiness
    {
        /// <summary>
        /// XML element names come from property names exactly, so these lowercase names must match
        /// the tags.
        /// </summary>
        public ESCxmlBody body { set; get; }
    }

    public class ESCxmlBody
    {
        public string fpdm { get; set; }
        public string fphm { get; set; }
        public string gfmc { get; set; }
        public string gfdm { get; set; }
        public string gfdz { get; set; }
        public string gfdh { get; set; }
        public string clsbdh { get; set; }
        public string cpzh { get; set; }
        public string djzh { get; set; }
        public string cllx { get; set; }
        public string cpxh { get; set; }
    }
}
