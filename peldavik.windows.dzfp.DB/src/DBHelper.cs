/*
 * Finds the invoicing software's database file for the current tax device type. It returns an
 * empty string instead of a path that does not exist.
 */
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Helpers;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.DB
{
    /// <summary>
    /// 开票软件数据库文件
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// 根据当前税控设备找到开票软件的发票数据库，找不到返回空串
        /// </summary>
        /// <param name="softFolder">开票软件目录</param>
        /// <returns></returns>
        public static string FindDBFile(string softFolder)
        {
            string strDBFile;
            var deviceType = AbstractTaxDevice.GetDeviceType();
            // These two device types find the path through the software version; every other type
            // builds it from the device's tax number and device ID.
            if (deviceType == DeviceType.BWTaxcard || deviceType == DeviceType.Ukey)
            {
                //根据版本找到开票软件
                AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(softFolder, out strDBFile);
            }
            else
            {
                //航信：目录由税号和机器编号组成
                var td = AbstractTaxDevice.GetTaxDevice();
                strDBFile = HxConfigHelper.GetHXDBFile(softFolder, td.Nsrsbh, td.TaxDeviceID);
            }
            // The path from either branch is checked on disk, so a computed path with no file
            // behind it still gives "".
            return File.Exists(strDBFile) ? strDBFile : "";
        }
    }
}
