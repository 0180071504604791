/*
 * Abstract base for the device-specific services used by data repair; CreateInstance picks the
 * subclass from the current device type, with HxService for unknown types. Subclasses find the tax
 * software database, look up an issued invoice by flow number and write repair data back.
 */
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;



namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public abstract class BaseService
    {
        /// <summary>
        /// Initialised once with the type, so every subclass opens invoices on the device obtained
        /// at that moment.
        /// </summary>
        private static AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice(); 
        public abstract string FindDBFile(string strPath, string strNsrsbh);
        
        public static BaseService CreateInstance()
        {
            switch (AbstractTaxDevice.GetDeviceType())
            {
                case DeviceType.BW:
                    return new TaxCardService.BwService();
                case DeviceType.HX:
                    return new TaxCardService.HxService();
                case DeviceType.UKEY:
                    return new TaxCardService.UkeyService();
                default:
                    return new TaxCardService.HxService();
            }
        }

        public abstract void IsSuccess(string file, string strFpqqlsh, string fplx,out DataRepairData dd);
        public abstract void RepariTaxSoftDB(DataRepairData dd, string fplx);

        public virtual Fpxx OpenInvoice(string xml,FPLX fplx)
        {
           return device.OpenInvoice(xml, fplx);
        }

    }
}
