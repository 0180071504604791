/*
 * Defines the XML shapes, read and written with XmlSerializer, for two invoice-issuing payloads.
 * In one, business wraps REQUEST_COMMON_FPKJ, which is a header plus an array of item lines. In
 * the other, Kp nests XMLFpxx, Fpsj and FP, and FP's Spxx array holds Sph lines. Amounts travel as
 * raw text in public string fields mapped to the XML element, and a matching read-only double
 * property, excluded from the XML, parses that text on each read and gives 0 for null or empty. FP
 * derives its totals from its lines instead of storing them.
 */
using System.Xml.Serialization;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// Root type for the first payload; without an XmlRoot attribute the serializer names the root
    /// element after the class, business.
    /// </summary>
    public class business
    {
        public REQUEST_COMMON_FPKJ REQUEST_COMMON_FPKJ { get; set; }
    }

    public class REQUEST_COMMON_FPKJ
    {
        public COMMON_FPKJ_FPT COMMON_FPKJ_FPT { get; set; }
        /// <summary>
        /// Writes the lines inside one COMMON_FPKJ_XMXXS wrapper element, with one COMMON_FPKJ_XMXX
        /// element per array entry.
        /// </summary>
        [XmlArray("COMMON_FPKJ_XMXXS")]
        [XmlArrayItem(ElementName="COMMON_FPKJ_XMXX")]
        public COMMON_FPKJ_XMXX[] COMMON_FPKJ_XMXXS { get; set; }
    }

    public class COMMON_FPKJ_XMXXS
    {
        public COMMON_FPKJ_XMXX[] COMMON_FPKJ_XMXX { get; set; }
    }

    public class COMMON_FPKJ_FPT
    {
        public string FPQQLSH { get; set; }
        public string BMB_BBH { get; set; }
        public string KPLX { get; set; }
        public string CPYBZ { get; set; }
        public string HSBZ { get; set; }
        public string XSF_NSRSBH { get; set; }
        public string XSF_MC { get; set; }
        public string XSF_DZDH { get; set; }
        public string XSF_YHZH { get; set; }
        public string GMF_NSRSBH { get; set; }
        public string GMF_MC { get; set; }
        public string GMF_DZDH { get; set; }
        public string GMF_YHZH { get; set; }
        public string KPR { get; set; }
        public string SKR { get; set; }
        public string FHR { get; set; }
        public string YFP_DM { get; set; }
        public string YFP_HM { get; set; }
        /// <summary>
        /// The JSHJ element binds to this string field, not to the double below, so an outgoing
        /// amount must be assigned here as text, for example "113.00".
        /// </summary>
        [XmlElement("JSHJ")]
        public string _jshj = null;
        [XmlIgnore]
        public double JSHJ { get { if (!string.IsNullOrEmpty(_jshj))return System.Convert.ToDouble(_jshj); else return 0;} }
        [XmlElement("HJJE")]
        public string _hjje = null;
        [XmlIgnore]
        public double HJJE { get { if (!string.IsNullOrEmpty(_hjje)) return System.Convert.ToDouble(_hjje); else return 0; } }
        [XmlElement("HJSE")]
        public string _hjse = null;
        [XmlIgnore]
        public double HJSE { get { if (!string.IsNullOrEmpty(_hjse)) return System.Convert.ToDouble(_hjse); else return 0; } }
        public string BZ { get; set; }
    }

    public class COMMON_FPKJ_XMXX
    {
        public string FPHXZ { get; set; }
        public string XMMC { get; set; }
        public string GGXH { get; set; }
        public string SPBM { get; set; }
        public string ZXBM { get; set; }
        public string YHZCBS { get; set; }
        public string LSLBS { get; set; }
        public string ZZSTSGL { get; set; }
        public string DW { get; set; }
        /// <summary>
        /// Uses the same pairing of text field and parsed property as the header amounts: XMSL,
        /// XMDJ, SE, XMJE, SL and KCE each bind as strings and read back as doubles, 0 when empty.
        /// </summary>
        [XmlElement("XMSL")]
        public string _XMSL = null;
        [XmlIgnore]
        public double XMSL { get { if (!string.IsNullOrEmpty(_XMSL)) return System.Convert.ToDouble(_XMSL); else return 0; } }
        [XmlElement("XMDJ")]
        public string _XMDJ = null;
        [XmlIgnore]
        public double XMDJ { get { if (!string.IsNullOrEmpty(_XMDJ)) return System.Convert.ToDouble(_XMDJ); else return 0; } }
        public string HSJBZ { get; set; }
        [XmlElement("SE")]
        public string _SE = null;
        [XmlIgnore]
        public double SE { get { if (!string.IsNullOrEmpty(_SE)) return System.Convert.ToDouble(_SE); else return 0; } }
        [XmlElement("XMJE")]
        public string _XMJE = null;
        [XmlIgnore]
        public double XMJE { get { if (!string.IsNullOrEmpty(_XMJE)) return System.Convert.ToDouble(_XMJE); else return 0; } }
        [XmlElement("SL")]
        public string _SL = null;
        [XmlIgnore]
        public double SL { get { if (!string.IsNullOrEmpty(_SL)) return System.Convert.ToDouble(_SL); else return 0; } }
        [XmlElement("KCE")]
        public string _KCE = null;
        [XmlIgnore]
        public double KCE { get { if (!string.IsNullOrEmpty(_KCE)) return System.Convert.ToDouble(_KCE); else return 0; } }
    }


    public class Kp
    {
        public string Version { get; set; }
        public XMLFpxx Fpxx { get; set; }
    }

    public class XMLFpxx
    {
        public string Zsl { get; set; }
        public Fpsj Fpsj { get; set; }
    }

    public class Fpsj
    {
        public FP Fp { get; set; }
    }
    /// <summary>
    /// Carries one invoice in the Kp payload; unlike COMMON_FPKJ_FPT it stores no totals, which are
    /// summed from Spxx whenever they are read.
    /// </summary>
    public class FP
    {
        public string Djh { get; set; }

        public string Gfmc { get; set; }

        public string Gfsh { get; set; }

        public string Gfyhzh { get; set; }

        public string Gfdzdh { get; set; }

        public string Bz { get; set; }

        public string Fhr { get; set; }

        public string Skr { get; set; }

        public string Spbmbbh { get; set; }

        public string Hsbz { get; set; }

        public string Kpr { get; set; }

        public string Xfmc { get; set; }

        public string Xfsh { get; set; }

        public string Xfdzdh { get; set; }

        public string Xfyhzh { get; set; }

        public string YFP_DM { get; set; }

        public string YFP_HM { get; set; }

        public Sph[] Spxx { set; get; }

        /// <summary>
        /// Sum of Je over every Spxx line, recomputed on each read; Spxx must be non-null, since
        /// foreach over a null array throws. For example, lines with Je "100" and "50.5" give
        /// 150.5.
        /// </summary>
        [XmlIgnore]
        public double hjje { 
            get { 
                double hjje = 0;
                foreach (Sph sph in this.Spxx)
                {
                    hjje += sph.Je;
                }
                return hjje;
            } 
        }

        [XmlIgnore]
        public double hjse
        {
            get { 
                double hjse = 0;
                foreach (Sph sph in this.Spxx)
                {
                    hjse += sph.Se;
                }
                return hjse;
            }
        }

        /// <summary>
        /// Adds the two sums, so each read walks Spxx twice. Continuing the example with Se "13"
        /// and "6.57", jshj is 150.5 + 19.57 = 170.07, subject to double rounding.
        /// </summary>
        [XmlIgnore]
        public double jshj 
        {
            get
            {
                return this.hjje + this.hjse;
            }
        }
    }
    public class Sph
    {
        public string Xh { get; set; }

        public string Spmc { get; set; }

        public string Ggxh { get; set; }

        public string Jldw { get; set; }

        public string Spbm { get; set; }

        public string Qyspbm { get; set; }

        public string Syyhzcbz { get; set; }

        public string Lslbz { get; set; }

        public string Yhzcsm { get; set; }

        /// <summary>
        /// Each Sph amount (Kce, Dj, Sl, Je, Se, Slv) uses the same pairing: the element maps to
        /// the string field, and the ignored double reads 0 when that field is null or empty.
        /// </summary>
        [XmlElement("Kce")]
        public string _Kce = null;
        [XmlIgnore]
        public double Kce { get { if (!string.IsNullOrEmpty(_Kce)) return System.Convert.ToDouble(_Kce); else return 0; } }

        [XmlElement("Dj")]
        public string _Dj = null;
        [XmlIgnore]
        public double Dj { get { if (!string.IsNullOrEmpty(_Dj)) return System.Convert.ToDouble(_Dj); else return 0; } }

        [XmlElement("Sl")]
        public string _Sl = null;
        [XmlIgnore]
        public double Sl { get { if (!string.IsNullOrEmpty(_Sl)) return System.Convert.ToDouble(_Sl); else return 0; } }

        [XmlElement("Je")]
        public string _Je = null;
        [XmlIgnore]
        public double Je { get { if (!string.IsNullOrEmpty(_Je)) return System.Convert.ToDouble(_Je); else return 0; } }

        [XmlElement("Se")]
        public string _Se = null;
        [XmlIgnore]
        public double Se { get { if (!string.IsNullOrEmpty(_Se)) return System.Convert.ToDouble(_Se); else return 0; } }

        [XmlElement("Slv")]
        public string _Slv = null;
        [XmlIgnore]
        public double Slv { get { if (!string.IsNullOrEmpty(_Slv)) return System.Convert.ToDouble(_Slv); else return 0; } }
    }


    /// <summary>
    /// Serializes under the root element name business, the same name the business class gets, so
    /// the two types share a root name and differ only in content.
    /// </summary>
    [XmlRoot("business")]
    public class jdcbusiness
    {

        public body body { set; get; }

    }


}
