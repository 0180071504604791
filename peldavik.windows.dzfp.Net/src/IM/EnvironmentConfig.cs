namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 实时通道的服务地址（含命名空间路径，如 http://主机:端口/output-client）
    /// </summary>
    public class EnvironmentConfig
    {
        public string Url { get; private set; }

        public static EnvironmentConfig Create(string domain)
        {
            var url = domain ?? "";
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "http://" + url;
            }
            return new EnvironmentConfig { Url = url };
        }
    }
}
