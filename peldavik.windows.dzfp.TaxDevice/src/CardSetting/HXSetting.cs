/*
 * Adapts an HX object from the Hxzt library to the AbstarctCardSetting contract. The constructor
 * creates that object once with the given software folder. Directory, Default_Directory,
 * MachineNumber, OrgCode, CertPassword, Flbmbbh and all seven printer names forward to members of
 * the same name. Nsrsbh is read from the object's TaxCode. Every margin property, CzyList, Skpkl
 * and Skpbh throws NotSupportedException, so callers must know the device kind before reading
 * them.
 */
using Hxzt;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.TaxDevice.CardSetting
{
    public class HXSetting : AbstarctCardSetting
    {
        /// <summary>
        /// The HX instance created in the constructor; all forwarding properties read it and
        /// nothing reassigns it.
        /// </summary>
        private HX hx;

        /// <summary>
        /// softfolder defaults to null and is passed unchanged to HX.CreateInstance.
        /// </summary>
        public HXSetting(string softfolder = null)
        {
            hx = HX.CreateInstance(softfolder);
        }

        public override string Directory
        {
            get
            {
                return hx.Directory;
            }
        }

        public override string Default_Directory
        {
            get
            {
                return hx.Default_Directory;
            }
        }

        public override string MachineNumber
        {
            get
            {
                return hx.MachineNumber;
            }
        }

        public override string OrgCode
        {
            get
            {
                return hx.OrgCode;
            }
        }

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
        /// Unlike BWSetting, which throws here, this returns the HX object's receipt printer
        /// setting.
        /// </summary>
        public override string JSPrinterName
        {
            get
            {
                return hx.JSPrinterName;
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
        /// This and the other nine margin properties always throw on an HX device, so margin
        /// settings can only be read from a BW device.
        /// </summary>
        public override string ZPTopMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string PTQDLeftMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string ZPQDTopMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string ZPQDLeftMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string PTTopMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string PTLeftMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string JDCTopMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string ZPLeftMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Throws instead of returning an empty list as BWSetting does, so a caller that enumerates
        /// it without knowing the device kind gets an exception.
        /// </summary>
        public override List<string> CzyList
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string Skpkl
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// The base contract calls this Nsrsbh, but for HX the value comes from the object's
        /// TaxCode member.
        /// </summary>
        public override string Nsrsbh
        {
            get
            {
                return hx.TaxCode;
            }
        }

        /// <summary>
        /// Skpbh and Skpkl both throw here, while BWSetting forwards them.
        /// </summary>
        public override string Skpbh
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string JDCLeftMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public override string PTQDTopMargin
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }
    }
}
