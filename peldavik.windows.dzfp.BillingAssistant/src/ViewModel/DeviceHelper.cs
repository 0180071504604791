/*
 * Maps the device type detected by the tax device layer onto the two startup modes the
 * application's windows tell apart.
 */
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    /// <summary>
    /// 启动方式对应的设备类型
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// 税控盘（百望、航信）
        /// </summary>
        TaxCard,
        /// <summary>
        /// USB Key（百望UKey），启动时先检测Key
        /// </summary>
        USBkey
    }

    public static class DeviceHelper
    {
        public static DeviceType GetDeviceType()
        {
            // Only Ukey maps to USBkey; every other device type, including HX and BW keys, is
            // treated as a tax card.
            return AbstractTaxDevice.GetDeviceType() == Contract.Enums.DeviceType.Ukey ? DeviceType.USBkey : DeviceType.TaxCard;
        }
    }
}
