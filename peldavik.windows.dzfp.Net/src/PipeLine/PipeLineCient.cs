using System.IO;
using System.IO.Pipes;
using System.Text;
using NLog;

namespace peldavik.windows.dzfp.Net.PipeLine
{
    /// <summary>
    /// 命名管道客户端：每条请求和应答各占一行（JSON 文本，换行结尾）
    /// </summary>
    public class PipeLineCient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string pipeName;
        private readonly Encoding encoding;
        private NamedPipeClientStream pipe;
        private StreamReader reader;
        private StreamWriter writer;

        public PipeLineCient(string pipeName, Encoding encoding)
        {
            this.pipeName = pipeName;
            this.encoding = encoding;
        }

        public bool IsConnected => pipe != null && pipe.IsConnected;

        /// <summary>
        /// 连接管道服务，最多等待 5 秒
        /// </summary>
        public void Connect()
        {
            Close();
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(5000);
            reader = new StreamReader(pipe, encoding);
            // UTF-8 不写 BOM
            writer = new StreamWriter(pipe, encoding is UTF8Encoding ? new UTF8Encoding(false) : encoding) { AutoFlush = true };
        }

        /// <summary>
        /// 发送一条请求并等待应答；管道断开时返回 null
        /// </summary>
        public string SendMsg(string json)
        {
            try
            {
                writer.WriteLine(json.Replace("\r", "").Replace("\n", ""));
                var reply = reader.ReadLine();
                if (reply == null)
                {
                    Close();
                }
                return reply;
            }
            catch (IOException ex)
            {
                logger.Error("管道通信失败：" + ex.Message);
                Close();
                return null;
            }
        }

        private void Close()
        {
            pipe?.Dispose();
            pipe = null;
        }
    }
}
