/*
 * Holds one endpoint entry as read from the JSON address table by NetConfigHelper.
 */
namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 接口地址：Url为相对平台地址的路径，Domain为即时消息服务器地址
    /// </summary>
    public class NetAddrItem
    {
        public string Url { get; set; }

        public string Domain { get; set; }
    }
}
