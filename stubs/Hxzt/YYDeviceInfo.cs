// Stand-in for the vendor assembly Hxzt: which tax device is present, told by the tax software installed
// at the default location (HX before BW); "error" when none is.
namespace Hxzt
{
    public static class YYDeviceInfo
    {
        public static string GetDeviceName()
        {
            if (SoftSetting.Installed("HX"))
                return "HX";
            if (SoftSetting.Installed("BW"))
                return "BW";
            return "error";
        }
    }
}
