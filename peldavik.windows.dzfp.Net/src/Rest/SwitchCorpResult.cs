namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 切换账套返回，调用方不读取内容
    /// </summary>
    public class SwitchCorpResult
    {
    }
}
