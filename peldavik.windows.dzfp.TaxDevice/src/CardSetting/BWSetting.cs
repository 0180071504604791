/*
 * Adapts a BW object from the Hxzt library to the AbstarctCardSetting contract. The constructor
 * creates that object once, and most properties forward to its members of the same name.
 * Default_Directory, MachineNumber and OrgCode return empty strings instead. CzyList returns a new
 * empty list and JSPrinterName throws NotSupportedException. Code that works through the base
 * class therefore gets different answers from BW and HX devices for the same property.
 */
using Hxzt;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.TaxDevice.CardSetting
{
    public class BWSetting : AbstarctCardSetting
    {
        /// <summary>
        /// Holds the BW instance created in the constructor; every forwarding property reads it,
        /// and nothing reassigns it afterwards.
        /// </summary>
        private BW hx;

        /// <summary>
        /// softfolder defaults to null and is handed unchanged to BW.CreateInstance.
        /// </summary>
        public BWSetting(string softfolder = null)
        {
            hx = BW.CreateInstance(softfolder);
        }

        public override string Directory
        {
            get
            {
                return hx.Directory;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null for this device kind, as do MachineNumber and
        /// OrgCode.
        /// </summary>
        public override string Default_Directory
        {
            get
            {
                return string.Empty;
            }
        }

        public override string MachineNumber
        {
            get
            {
                return string.Empty;
            }
        }

        public override string OrgCode
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Forwarded as is; this object does not check or transform the password.
        /// </summary>
        public override string CertPassword
        {
            get
            {
                return hx.CertPassword;

            }
        }

        public override string Flbmbbh
        {
            get
            {
                return hx.Flbmbbh;
            }
        }

        public override string PTPrinterName
        {
            get
            {
                return hx.PTPrinterName;
            }
        }

        public override string ZPPrinterName
        {
            get
            {
                return hx.ZPPrinterName;
            }
        }

        /// <summary>
        /// Reading this property on a BW device always throws NotSupportedException, whereas
        /// HXSetting returns a printer name here.
        /// </summary>
        public override string JSPrinterName
        {
            get
            {
                throw new System.NotSupportedException();

            }
        }

        public override string PTQDPrinterName
        {
            get
            {
                return hx.PTQDPrinterName;
            }
        }

        public override string ZPQDPrinterName
        {
            get
            {
                return hx.ZPQDPrinterName;
            }
        }

        public override string JDCPrinterName
        {
            get
            {
                return hx.JDCPrinterName;
            }
        }

        /// <summary>
        /// The margin properties on this class all forward to the BW object; on HXSetting every one
        /// of them throws instead.
        /// </summary>
        public override string ZPTopMargin
        {
            get
            {
                return hx.ZPTopMargin;
            }
        }

        public override string PTQDLeftMargin
        {
            get
            {
                return hx.PTQDLeftMargin;
            }
        }

        public override string ZPQDTopMargin
        {
            get
            {
                return hx.ZPQDTopMargin;
            }
        }

        public override string ZPQDLeftMargin
        {
            get
            {
                return hx.ZPQDLeftMargin;
            }
        }

        public override string PTTopMargin
        {
            get
            {
                return hx.PTTopMargin;
            }
        }

        public override string PTLeftMargin
        {
            get
            {
                return hx.PTLeftMargin;
            }
        }

        public override string JDCTopMargin
        {
            get
            {
                return hx.JDCTopMargin;
            }
        }

        public override string ZPLeftMargin
        {
            get
            {
                return hx.ZPLeftMargin;
            }
        }

        /// <summary>
        /// Builds a new empty list on each read, so items a caller adds are gone on the next read.
        /// </summary>
        public override List<string> CzyList
        {
            get
            {
                return new List<string>();
            }
        }

        public override string Skpkl
        {
            get
            {
                return hx.Skpkl;
            }
        }

        /// <summary>
        /// Forwards Nsrsbh directly, while HXSetting fills the same property from TaxCode.
        /// </summary>
        public override string Nsrsbh
        {
            get
            {
                return hx.Nsrsbh;
            }
        }

        public override string Skpbh
        {
            get
            {
                return hx.Skpbh;
            }
        }

        public override string JDCLeftMargin
        {
            get
            {
                return hx.JDCLeftMargin;
            }
        }

        public override string PTQDTopMargin
        {
            get
            {
                return hx.PTQDTopMargin;
            }
        }
    }
}
