/*
 * Picks a settings reader for the tax device that is currently attached and exposes that device's
 * configuration as read-only strings: taxpayer ID, folders, certificate password, printer names
 * and print margins. CreateInstance asks YYDeviceInfo.GetDeviceName for the device kind. It builds
 * HXSetting for "HX" and BWSetting for "BW", passing softfolder through unchanged.
 */
using Hxzt;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.TaxDevice.CardSetting
{
    public abstract class AbstarctCardSetting
    {
        public static AbstarctCardSetting CreateInstance(string softfolder = null)
        {
            switch (YYDeviceInfo.GetDeviceName())
            {
                case "HX":
                    return new HXSetting(softfolder);
                case "BW":
                    return new BWSetting(softfolder);
                // Any other device name, including an unrecognised one, yields null, so callers
                // must test the result before reading any property.
                default:
                    return null;
            }
        }

        public abstract string Nsrsbh { get; }
        public abstract string Directory { get; }
        public abstract string Default_Directory { get; }
        public abstract string MachineNumber { get; }
        public abstract string OrgCode { get; }
        public abstract string CertPassword { get; }
        public abstract string Flbmbbh { get; }
        public abstract string PTPrinterName { get; }
        public abstract string ZPPrinterName { get; }
        public abstract string JSPrinterName { get; }
        public abstract string PTQDPrinterName { get; }
        public abstract string ZPQDPrinterName { get; }
        public abstract string JDCPrinterName { get; }

        /// <summary>
        /// Margins are declared as strings, so any numeric parsing is left to the caller.
        /// </summary>
        public abstract string ZPTopMargin { get; }

        public abstract string PTQDLeftMargin { get; }

        public abstract string ZPQDTopMargin { get; }

        public abstract string ZPQDLeftMargin { get; }

        public abstract string PTTopMargin { get; }

        public abstract string PTLeftMargin { get; }

        public abstract string JDCTopMargin { get; }

        public abstract string ZPLeftMargin { get; }
        public abstract List<string> CzyList { get; }
        public abstract string Skpkl { get; }

        public abstract string Skpbh { get; }

        public abstract string JDCLeftMargin { get; }

        public abstract string PTQDTopMargin { get; }
    }
}
