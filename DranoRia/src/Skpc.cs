/*
 * Builds a request XML document, sends it to the native PostAndRecvEx function, and parses the
 * reply for callers. A caller creates an instance with an id and comment, adds body nodes, and
 * calls Operate. It then reads results with GetValue, GetNode or the return-code helpers, which
 * fail with a null reference before Operate has parsed a reply. Operate holds a named system mutex
 * around the native call, so requests run one at a time across processes. A nonzero or unparsable
 * return code becomes an exception carrying the code and message, after SkpcOperateFailed is
 * optionally raised.
 */
using System;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace DranoRia
{

    internal class Skpc
    {
        /// <summary>
        /// Raised by Operate for a failed return code just before the exception is thrown, if
        /// triggerOperateFailed is true and a handler is attached. Being static, it reports
        /// failures from every instance.
        /// </summary>
        public static event OperateEventHandler SkpcOperateFailed;

        /// <summary>
        /// _doc is the outgoing request. _retDoc holds the last parsed reply and stays null until
        /// Operate parses one.
        /// </summary>
        XmlDocument _doc;
        XmlDocument _retDoc;
        [DllImport("NISEC_SKSC.dll")]
        static extern void PostAndRecvEx(string xml, byte[] retXml);

        bool canRetry(int times)
        {
            return false;
        }

        /// <summary>
        /// Fixed 65,536-byte buffer that the native call writes its reply into.
        /// </summary>
        byte[] _buffer = new byte[1024 * 64];

        static readonly object _operateLock = new object();

        /// <summary>
        /// The request starts as a GBK-declared business element with id and comment attributes,
        /// holding one body element whose yylxdm is 1. AddNode and EditNode work under that body.
        /// </summary>
        internal Skpc(string id, string comment)
        {
            _doc = new XmlDocument();
            _doc.AppendChild(_doc.CreateXmlDeclaration("1.0", "gbk", null));

            var business = _doc.CreateElement("business");
            business.Attributes.Append(_doc.CreateAttribute("id")).Value = id;
            business.Attributes.Append(_doc.CreateAttribute("comment")).Value = comment;

            _doc.AppendChild(business);

            var body = _doc.CreateElement("body");
            body.Attributes.Append(_doc.CreateAttribute("yylxdm")).Value = "1";
            business.AppendChild(body);
        }

        internal XmlNode AddNode(string name, string value)
        {
            // Nodes are appended in call order, so the body's child order matches the order of the
            // AddNode calls.
            var body = _doc.SelectSingleNode("business/body");
            var node = body.AppendChild(_doc.CreateElement(name));
            node.InnerText = value;
            return node;
        }

        internal void EditNode(string name, string value)
        {
            var path = "business/body/" + name;
            var node = _doc.SelectSingleNode(path);
            // Throws a null reference if the body has no child of that name.
            node.InnerText = value;
        }

        internal XmlNode AddChild(XmlNode node, string name, string value)
        {
            var child = node.AppendChild(_doc.CreateElement(name));
            child.InnerText = value;
            return child;
        }

        internal void AddAttribute(XmlNode node, string name, string value)
        {
            var attr = _doc.CreateAttribute(name);
            attr.Value = value;
            node.Attributes.Append(attr);
        }

        /// <summary>
        /// 通行接口
        /// </summary>
        internal void Operate(bool triggerOperateFailed = true)
        {
            // Every call opens the same named mutex, so the native call is serialized across
            // threads and processes alike.
            IntPtr mutex = CreateMutex(IntPtr.Zero, false, "mutex_yyeinvoicev3_bw_operate");

            if (mutex == IntPtr.Zero)
            {
                throw new Exception("CreateMutex failed");
            }
            // 0xFFFFFFFF waits with no timeout.
            uint mutexWaitResult = WaitForSingleObject(mutex, 0xFFFFFFFF);
            switch (mutexWaitResult)
            {
                case 0: // Success
                case 128: // Abandoned
                    try
                    {
                        int retryTimes = 0;
                        while (true)
                        {
                            // The buffer is zeroed before each call, so the unused tail is all NUL
                            // characters that can be trimmed after decoding.
                            for (int i = 0; i < _buffer.Length; i++)
                            {
                                _buffer[i] = 0;
                            }

                            PostAndRecvEx(_doc.InnerXml, _buffer);

                            _retDoc = new XmlDocument();
                            _retDoc.XmlResolver = null;
                            // The reply is decoded as GBK, matching the request's declared
                            // encoding. A reply that is not well-formed XML throws from LoadXml.
                            _retDoc.LoadXml(Encoding.GetEncoding("GBK").GetString(_buffer).TrimEnd(new char[] { '\0' }));

                            var retCode = _retDoc.SelectSingleNode("business/body/returncode");

                            if (retCode == null)
                            {
                                throw new Exception("找不到returncode节点");
                            }

                            int code = 0;
                            // Success requires returncode to parse as an integer equal to 0. For
                            // example, " 0 " passes after Trim, "0001" parses to 1 and fails, and
                            // non-numeric text fails.
                            if (!(int.TryParse(retCode.InnerText.Trim(), out code) && code == 0))
                            {
                                var retMsg = _retDoc.SelectSingleNode("business/body/returnmsg");

                                if (canRetry(retryTimes++))
                                {

                                    string log = string.Format(
                                        "{0}----retCode:{1},retmsg:{2},retry times:{3}\r\n",
                                        DateTime.Now.ToString("yyyyMMdd HH:mm:ss"),
                                        retCode.InnerText, retMsg.InnerText, retryTimes);

                                    string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                    string filename = string.Format("log\\hwc_skpc_{0}.txt", DateTime.Now.ToString("yyyyMMdd"));
                                    string path = System.IO.Path.Combine(dir, filename);

                                    System.IO.File.AppendAllText(path, log);

                                    System.Threading.Thread.Sleep(300);
                                    continue;
                                }
                                else
                                {
                                    // The message and Data carry the reply's message and trimmed
                                    // code. If the reply has no returnmsg node, this line throws a
                                    // null reference instead.
                                    var exp = new Exception(retMsg.InnerText);
                                    exp.Data["BusinessMsg"] = retMsg.InnerText;
                                    exp.Data["BusinessCode"] = retCode.InnerText.Trim();

                                    if (triggerOperateFailed)
                                    {
                                        if (SkpcOperateFailed != null)
                                        {
                                            var eventArgs = OperateEventArgs.MakeArgs(retCode.InnerText.Trim(), retMsg.InnerText, exp);
                                            SkpcOperateFailed(this, eventArgs);
                                        }
                                    }

                                    throw exp;

                                }

                            }
                            break;
                        }
                    }
                    finally
                    {
                        // Runs on success and on every exception, so a failed request still
                        // releases the mutex for later callers.
                        ReleaseMutex(mutex);
                        CloseHandle(mutex);
                    }
                    break;
                default:
                    // Any other wait result means the mutex was not acquired, so the handle is
                    // only closed, not released.
                    CloseHandle(mutex);
                    throw new Exception("WaitForSingleObject returns " + mutexWaitResult);
            }
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);
        [DllImport("kernel32.dll")]
        static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);
        [DllImport("kernel32.dll")]
        static extern bool ReleaseMutex(IntPtr hMutex);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        internal XmlNode GetNode(string name)
        {
            // Names are resolved under returndata first, then under returndata/kpxx/group. So "bz"
            // and "kpxx/group/bz" both reach the same node when returndata has no direct bz.
            var node = _retDoc.SelectSingleNode("business/body/returndata/" + name);
            if (node == null)
            {
                node = _retDoc.SelectSingleNode("business/body/returndata/kpxx/group/" + name);
            }
            return node;
        }

        internal string GetValue(string name)
        {
            var node = GetNode(name);
            // When neither path matches, this throws a null reference rather than returning an
            // empty string.
            return node.InnerText;
        }

        internal string GetReturnCode()
        {
            // Both helpers read the parsed reply directly, so they throw if Operate has not run or
            // the node is missing.
            return _retDoc.SelectSingleNode("business/body/returncode").InnerText;
        }

        internal string GetReturnMessage()
        {
            return _retDoc.SelectSingleNode("business/body/returnmsg").InnerText;
        }
    }
}
