/*
 * Loads the password settings saved for the detected tax device, falling back to an empty settings
 * object when there is no device.
 */
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public static class GetSettingFromFileHelper
    {
        /// <summary>
        /// 当前设备保存的口令（按设备标识保存），没有保存过时返回空的口令设置
        /// </summary>
        public static TaxcardPWDSetting GetTaxPWDSetting()
        {
            var device = AbstractTaxDevice.GetTaxDevice();
            if (device == null)
            {
                return new TaxcardPWDSetting();
            }
            // The file sits in a folder named by the device's TaxCardSettingId, so each device
            // keeps its own saved passwords; a null from ReadConfig also yields a fresh object.
            return ConfigFileHelper.ReadConfig<TaxcardPWDSetting>(Path.Combine(device.TaxCardSettingId, AppConfigHelper.CardPasswordSetting))
                ?? new TaxcardPWDSetting();
        }
    }
}
