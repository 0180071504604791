namespace peldavik.windows.dzfp.Common.Model
{
    /// <summary>
    /// 版本更新说明
    /// </summary>
    public class VerionLogConfig
    {
        /// <summary>
        /// 是否首次登录（首次登录时显示更新说明）
        /// </summary>
        public bool FirstLogin { get; set; } = true;

        /// <summary>
        /// 更新说明内容
        /// </summary>
        public string LogContent { get; set; }
    }
}
