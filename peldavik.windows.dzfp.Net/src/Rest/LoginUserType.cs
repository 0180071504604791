namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 登录用户类型
    /// </summary>
    public static class LoginUserType
    {
        public const int Normal = 0;
        public const int Admin = 1;
    }
}
