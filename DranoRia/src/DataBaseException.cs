using System;
using EVNOLIO.Print;

namespace DranoRia
{
    /// <summary>
    /// 发票操作数据库异常
    /// </summary>
    public class DataBaseException : Exception
    {
        /// <summary>
        /// Keeps the invoice being processed so a handler can recover it after a database failure.
        /// </summary>
        private Fpxx fp;
        /// <summary>
        /// 开票信息
        /// </summary>
        public Fpxx Fp
        {
            get { return fp; }
        }
        /// <summary>
        /// 发票操作数据库异常
        /// </summary>
        /// <param name="message">错误消息</param>
        /// <param name="fp">开票信息</param>
        public DataBaseException(string message, Fpxx fp) : base(message)
        {
            this.fp = fp;
        }
    }

}
