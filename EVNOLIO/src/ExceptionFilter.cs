/*
 * Turns a caught exception into one of two outcomes. If its message contains a phrase listed under
 * NeedRestartException in config\SpecialException.xml, a NeedRestartException with the same
 * message is thrown; otherwise the exception itself is rethrown. The phrase lists are read once,
 * when the shared instance is first built, so later edits to the file take effect only in a new
 * process.
 */
using System;
using System.Collections.Generic;

namespace EVNOLIO
{
    /// <summary>
    /// Thrown by ExceptionFilter.Filter in place of the original exception. Only the original
    /// message is carried over, not the inner exception.
    /// </summary>
    public class NeedRestartException : Exception
    {
        public NeedRestartException(string message)
            : base(message)
        {
        }
    }

    public class NeedReinvoiceException : Exception
    {
        public NeedReinvoiceException(string message)
            : base(message)
        {
        }
    }

    internal class ExceptionFilter
    {
        private static readonly object padlock = new object();
        private static ExceptionFilter _instance = null;

        /// <summary>
        /// Filled by loadConfig before the instance is published, and left empty when the config
        /// file is absent.
        /// </summary>
        List<string> _knownRestartExceptionMessages = null;
        List<string> _knownReinvoiceExceptionMessages = null;

        private ExceptionFilter()
        {
        }

        void loadConfig()
        {
            // The path is resolved next to the executing assembly, not against the working
            // directory, so the file must sit in a config folder beside the DLL.
            var exceptionFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "config\\SpecialException.xml");
            var exceptionDoc = new System.Xml.XmlDocument();
            exceptionDoc.XmlResolver = null;
            // 没有配置文件时不区分特殊异常，原异常照常抛出
            exceptionDoc.LoadXml(System.IO.File.Exists(exceptionFile) ? System.IO.File.ReadAllText(exceptionFile) : "<SpecialException/>");

            var restartMessageNodes = exceptionDoc.SelectNodes("SpecialException/NeedRestartException/Message");
            _knownRestartExceptionMessages = new List<string>();

            foreach (System.Xml.XmlNode node in restartMessageNodes)
            {
                // Entries are trimmed. An entry that trims to an empty string would match every
                // message, because Contains("") is always true.
                _knownRestartExceptionMessages.Add(node.InnerText.Trim());
            }

            var messageNodes = exceptionDoc.SelectNodes("SpecialException/NeedReinvoiceException/Message");
            _knownReinvoiceExceptionMessages = new List<string>();

            foreach (System.Xml.XmlNode node in messageNodes)
            {
                _knownReinvoiceExceptionMessages.Add(node.InnerText.Trim());
            }
        }

        private bool isNeedReinvoiceException(Exception ex)
        {
            foreach (var item in _knownReinvoiceExceptionMessages)
            {
                if (ex.Message.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a case-sensitive substring test against each configured phrase and returns true on
        /// the first hit.
        /// </summary>
        private bool isNeedRestartException(Exception ex)
        {
            foreach (var item in _knownRestartExceptionMessages)
            {
                if (ex.Message.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }

        internal static ExceptionFilter CreateInstance()
        {
            if (_instance == null)
            {
                lock (padlock)
                {
                    if (_instance == null)
                    {
                        // The instance is published only after loadConfig succeeds, so a bad
                        // config file makes each call try again instead of caching a
                        // half-loaded filter.
                        var tmpInstance = new ExceptionFilter();
                        tmpInstance.loadConfig();
                        _instance = tmpInstance;
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Never returns normally, because every path ends in a throw.
        /// </summary>
        internal void Filter(Exception ex)
        {
            // 数据库异常带着已开具的发票，原样抛出
            if (!(ex is DataBaseException) && isNeedRestartException(ex))
            {
                throw new NeedRestartException(ex.Message);
            }

            throw ex;
        }
    }
}
