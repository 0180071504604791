/*
 * Carries an error code, an error message and an optional exception as event data. Because the
 * constructor is private, instances are made only through MakeArgs, and fields otherwise start
 * empty with no exception.
 */
using System;

namespace DranoRia
{
    public class OperateEventArgs:EventArgs
    {
        public string ErrCode { get; set; }

        public string ErrMessage { get; set; }

        public Exception ExceptionInfo { get; set; }

        private OperateEventArgs()
        {
            ErrCode = string.Empty;
            ErrMessage = string.Empty;
            ExceptionInfo = null;
        }

        /// <summary>
        /// Stores the three arguments exactly as given, so a null passed here stays null instead of
        /// the empty default.
        /// </summary>
        public static OperateEventArgs MakeArgs(string errcode, string errmessage, Exception e)
        {
            OperateEventArgs oea = new OperateEventArgs()
            {
                ErrCode = errcode,
                ErrMessage = errmessage,
                ExceptionInfo = e
            };
            return oea;
        }
    }
}
