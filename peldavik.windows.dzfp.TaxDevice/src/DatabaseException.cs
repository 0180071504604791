/*
 * An exception with a message and a settable Fpxx; the constructor leaves Fpxx null until the
 * thrower assigns it.
 */
using System;

namespace peldavik.windows.dzfp.TaxDevice
{
    /// <summary>
    /// 设备已开具发票，但税控软件保存失败
    /// </summary>
    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message)
        {
        }

        /// <summary>
        /// 已开具的发票
        /// </summary>
        public Fpxx Fpxx { get; set; }
    }
}
