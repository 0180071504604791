/*
 * Holds the current tax device and its service in process-wide static fields.
 */
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public class ServiceDataContext
    {
        public static AbstractTaxDevice TaxDevice;
        public static BaseService TaxDeviceService;
    }
}
