/*
 * Wraps a native SSL library to send request packages to a configured server and return the
 * decoded business content. Host, port and service path are set through write-only static
 * properties. The two post methods share one timestamp, so engine setup, timeouts and connection
 * are redone only when 60 seconds or more have passed since the last setup. Each native call here
 * runs under YYTaxDevice.CertLock. Native errors arrive as GBK bytes in a caller-supplied buffer,
 * and that text becomes the exception message.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace EVNOLIO
{
    /// <summary>
    /// NisecSsl库封装
    /// </summary>
    class NisecSslNet
    {
        private static string _ip_address;
        private static int _port;
        private static string _service_path;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first post always performs setup. SetParamWrapper
        /// does not update this value.
        /// </summary>
        private static DateTime _last_post_time;


        #region 外部函数

        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int SetEngineParam(string lib, string cert, string password,
            byte[] errorString);

        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int SetTimeOutParam(int sendTime = 60, int recvTime = 60);

        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ConnectServer(string ip, int port, string url
            , byte[] errorString);

        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int PostAndRecv(string inputXml, byte[] outXml, byte[] a3, out int a4,
            byte[] errorString);

        #endregion

        internal static string IP_Address 
        { 
            set 
            {
                NisecSslNet._ip_address = value;
                if (NisecSslNet._ip_address.StartsWith("https://"))
                {
                    NisecSslNet._ip_address = NisecSslNet._ip_address.Replace("https://", "");
                }
                if (NisecSslNet._ip_address.StartsWith("http://"))
                {
                    NisecSslNet._ip_address = NisecSslNet._ip_address.Replace("http://", "");
                }
            } 
        }

        internal static int Port { set { NisecSslNet._port = value; } }

        internal static string Service_Path { set { NisecSslNet._service_path = value; } }

        #region SetParam / PostFile

        internal static void SetParamWrapper(String certPassword)
        {
            lock (YYTaxDevice.CertLock /* 保证短时间内不重复读证书 */)
            {
                // This 1024-byte buffer receives the native error text, which is decoded as GBK
                // with trailing NULs trimmed.
                byte[] b = new byte[1024];
                int ret = SetEngineParam("NISEC_PKCSShell.dll", "cssssssign.cer", certPassword, b);
                if (ret != 0)
                    throw new Exception(Encoding.GetEncoding("GBK").GetString(b).TrimEnd('\0'));
            }
        }

        [HandleProcessCorruptedStateExceptions]
        internal static string PostFileWrapper(String certPassword, String tripPackage)
        {
            // With no braces, the lock body is the whole try statement, so setup, send and parse
            // all hold the lock.
            lock (YYTaxDevice.CertLock)
            // 保证短时间内不重复读证书
            try
            {
                byte[] errorString = new byte[1024];
                int ret;

                #region 更好的性能

                DateTime now = DateTime.Now;
                TimeSpan ts = now - _last_post_time;
                // If the last setup was 59 seconds ago, the existing connection is reused. At 60
                // seconds or more, the engine, timeouts and connection are all set again.
                if (ts.TotalSeconds >= 60)
                {
                    ret = SetEngineParam("NISEC_PKCSShell.dll", "cssssssign.cer", certPassword, errorString);
                    if (ret != 0)
                        throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                    SetTimeOutParam(60, 60);
                    ret = ConnectServer(_ip_address, _port, _service_path, errorString);
                    if (ret != 0)
                        throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                    // The time is stamped only after every setup step succeeds, so a failed setup
                    // is retried on the next call.
                    _last_post_time = now;
                }

                #endregion


                // The reply is read into a fixed 8192-byte buffer. The native call fills a3 and
                // aiRecvLen, but this method does not read them.
                byte[] aucRecvBuf = new byte[8192];
                byte[] a3 = new byte[128];

                int aiRecvLen;
                ret = PostAndRecv(tripPackage, aucRecvBuf, a3, out aiRecvLen, errorString);
                //上传带协议标识，使用GBK解码
                if (ret != 0)
                    throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                // The reply is an XML envelope whose tripPackage/businessContent text is Base64 of
                // GBK bytes. If that node is missing, SelectSingleNode returns null and InnerText
                // throws.
                string returnXml = Encoding.GetEncoding("GBK").GetString(aucRecvBuf).TrimEnd('\0');
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(returnXml);
                string returnXmlStr = doc.SelectSingleNode("tripPackage/businessContent").InnerText;

                string returnStr = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(returnXmlStr));
                return returnStr;
            }
            catch (AccessViolationException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same as PostFileWrapper except that the receive buffer holds 41943040 bytes (40 MiB) and
        /// is allocated on every call.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        internal static string PostFileWrapper_DownloadXXB(String certPassword, String tripPackage)
        {
            lock (YYTaxDevice.CertLock)
            // 保证短时间内不重复读证书
            try
            {
                byte[] errorString = new byte[1024];
                int ret;

                #region 更好的性能

                DateTime now = DateTime.Now;
                TimeSpan ts = now - _last_post_time;
                if (ts.TotalSeconds >= 60)
                {
                    ret = SetEngineParam("NISEC_PKCSShell.dll", "cssssssign.cer", certPassword, errorString);
                    if (ret != 0)
                        throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                    SetTimeOutParam(60, 60);
                    ret = ConnectServer(_ip_address, _port, _service_path, errorString);
                    if (ret != 0)
                        throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                    _last_post_time = now;
                }

                #endregion

                // XXB大小不确定，提高缓存
                byte[] aucRecvBuf = new byte[41943040];
                byte[] a3 = new byte[128];

                int aiRecvLen;
                ret = PostAndRecv(tripPackage, aucRecvBuf, a3, out aiRecvLen, errorString);
                //上传带协议标识，使用GBK解码
                if (ret != 0)
                    throw new Exception(Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0'));

                string returnXml = Encoding.GetEncoding("GBK").GetString(aucRecvBuf).TrimEnd('\0');
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(returnXml);
                string returnXmlStr = doc.SelectSingleNode("tripPackage/businessContent").InnerText;

                string returnStr = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(returnXmlStr));
                return returnStr;
            }
            catch (AccessViolationException e)
            {
                throw e;
            }
        }

        #endregion

    }
}
