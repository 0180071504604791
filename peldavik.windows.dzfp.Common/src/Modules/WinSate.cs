namespace peldavik.windows.dzfp.Common.Modules
{
    /// <summary>
    /// 窗口状态
    /// </summary>
    public enum WinSate
    {
        Normal,
        Max
    }
}
