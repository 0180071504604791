/*
 * Event data that carries an error code, a message and an exception. The private constructor
 * leaves MakeArgs as the way to build it from outside, and MakeArgs overwrites the empty defaults
 * with its arguments.
 */
using System;

namespace EVNOLIO
{
    public class OperateEventArgs : EventArgs
    {
        public string ErrCode { get; set; }

        public string ErrMessage { get; set; }

        public Exception ExceptionInfo{ get; set; }

        private OperateEventArgs()
        {
            this.ErrCode = string.Empty;
            this.ErrMessage = string.Empty;
            this.ExceptionInfo = null;
        }

        public static OperateEventArgs MakeArgs(string errcode, string errmessage, Exception e)
        {
            return new OperateEventArgs()
            {
                ErrCode = errcode,
                ErrMessage = errmessage,
                ExceptionInfo = e,
            };
        }
    }
}
