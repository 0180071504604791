/*
 * Defines a serializable device configuration of four strings, each backed by a field initialised
 * to string.Empty so a new instance never returns null until a caller assigns null; DevicesConfig
 * declares no members.
 */
using System;

namespace peldavik.windows.dzfp.Contract.Models
{
    [Serializable]
    public class DeviceConfig
    {
        private string _deviceNumber = string.Empty;
        private string _certPassword = string.Empty;
        private string _devicePassword = string.Empty;
        private string _nsrsbh = string.Empty;
        public string DeviceNumber { get => _deviceNumber; set => _deviceNumber = value; }
        public string CertPassword { get => _certPassword; set => _certPassword = value; }
        public string DevicePassword { get => _devicePassword; set => _devicePassword = value; }
        public string Nsrsbh { get => _nsrsbh; set => _nsrsbh = value; }
    }

    public class DevicesConfig
    {
    }
}
