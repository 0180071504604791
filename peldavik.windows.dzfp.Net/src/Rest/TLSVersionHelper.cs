using System.Net;

namespace peldavik.windows.dzfp.Net.Rest
{
    public static class TLSVersionHelper
    {
        /// <summary>
        /// HTTPS 请求前允许 TLS1.2 及以下版本
        /// </summary>
        public static void SetTlsVersion()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
        }
    }
}
