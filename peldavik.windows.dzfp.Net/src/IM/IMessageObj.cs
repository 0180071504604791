namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 实时通道收到的消息
    /// </summary>
    public interface IMessageObj
    {
    }
}
