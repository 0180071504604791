/*
 * Plain text message whose ToString returns its data.
 */
namespace peldavik.windows.dzfp.Net.IM.Message
{
    /// <summary>
    /// 文本消息（text）
    /// </summary>
    public class TextMsg : MessageObj<string>
    {
        /// <summary>
        /// Returns null when the message had no data.
        /// </summary>
        public override string ToString()
        {
            return Data;
        }
    }
}
