/*
 * Builds a request with code "20001" carrying the server IP, port and key password passed in, plus
 * a servlettype flag, and runs it with Operate(true). Nothing is returned and no response values
 * are read.
 */
namespace DranoRia
{
    /// <summary>
    /// 服务器参数设置
    /// </summary>
    internal class CSSZ
    {
        /// <summary>
        /// 设置服务器
        /// </summary>
        /// <param name="servletip">服务器IP</param>
        /// <param name="servletport">服务器端口</param>
        /// <param name="keypwd">钥匙口令</param>
        /// <param name="isHttps">是否为https连接方式</param>
        internal static void Operate(string servletip, string servletport, string keypwd, bool isHttps = false)
        {
            Skpc request = new Skpc("20001", "参数设置");
            request.AddNode("servletip", servletip);
            request.AddNode("servletport", servletport);
            request.AddNode("keypwd", keypwd);
            // isHttps maps to servlettype "1"; the default value false gives "0".
            if (isHttps)
            {
                request.AddNode("servlettype", "1");
            }
            else
            {
                request.AddNode("servlettype", "0");
            }
            request.Operate(true);
        }
    }
}
