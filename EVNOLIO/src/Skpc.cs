/*
 * Builds a GBK-declared XML request whose business/body/input children are added by callers, sends
 * its text to the native OperateDisk, and parses the reply into _retDoc for GetNode and GetValue
 * to read. Calls must go constructor, then AddNode/AddChild/AddAttribute, then an Operate method,
 * then GetValue, because _retDoc is null until a send has happened. Every send holds one named
 * system-wide mutex, so calls are serialised across processes. On failure, a known return code is
 * replaced by a message from _errMsg, the SkpcOperateFailed subscribers are told, and an exception
 * carrying BusinessMsg and BusinessCode in Data is thrown. Operate and OperateFPZF resend on two
 * specific codes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Threading;

namespace EVNOLIO
{
    internal class Skpc
    {
        /// <summary>
        /// OperateDisk fills the caller's buffer with the reply bytes. Its int return is
        /// overwritten later by the parsed returncode, so success is judged only from the reply
        /// XML.
        /// </summary>
        [DllImport("skpc.dll", CharSet = CharSet.Ansi, EntryPoint = "OperateDisk")]
        extern static int OperateDisk(string xml, [Out] byte[] retXml);

        /// <summary>
        /// These kernel32 calls provide a named mutex, which serialises disk access between
        /// processes, not only between threads of this one.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        extern static IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        extern static uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        extern static bool ReleaseMutex(IntPtr hMutex);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        extern static bool CloseHandle(IntPtr hObject);

        private readonly static object _operateLock = new object();

        /// <summary>
        /// Backing delegate for SkpcOperateFailed. The send methods raise it directly, while
        /// holding the mutex.
        /// </summary>
        static OperateEventHandler _operateFailed = null;
        public static event OperateEventHandler SkpcOperateFailed
        {
            // Lock-free add: read the current list, combine the new handler with it, and store the
            // result only if the field still holds what was read. Otherwise retry with the newer
            // list, so concurrent subscribers cannot drop each other.
            add
            {
                OperateEventHandler current = Skpc._operateFailed;
                OperateEventHandler previous;
                do
                {
                    previous = current;
                    OperateEventHandler combined = (OperateEventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<OperateEventHandler>(ref Skpc._operateFailed, combined, previous);
                } while (current != previous);

            }
            // Same compare-exchange loop as add, using Delegate.Remove. Removing a handler that is
            // not subscribed leaves the list as it was.
            remove
            {
                OperateEventHandler current = Skpc._operateFailed;
                OperateEventHandler previous;
                do
                {
                    previous = current;
                    OperateEventHandler combined = (OperateEventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<OperateEventHandler>(ref Skpc._operateFailed, combined, previous);
                } while (current != previous);

            }
        }


        /// <summary>
        /// Return codes are looked up after Trim().ToUpper(), so keys must stay upper case for
        /// lowercase codes from the disk to match.
        /// </summary>
        static Dictionary<string, string> _errMsg = new Dictionary<string, string>()
        {
            { "092000", "非法的命令代码"},
            { "092100", "读写大容量存储媒体时超过存储容量"},
            { "092400", "命令中的参数有错"},
            { "09C000", "权限不够"},
            { "09C001", "税控盘或报税盘未个性化"},
            { "09C002", "数据未完全读取"},
            { "09D101", "已超过单张发票开票金额限额"},
            { "09D102", "已超过开票累计金额限额"},
            { "09D103", "发票已用完"},
            { "09D104", "此发票已作废票处理"},
            { "09D107", "日期有误"},
            { "09D108", "开票信息中的发票号码、代码不合法"},
            { "09D109", "已到开票截止日期，禁止开票"},
            { "09D10A", "开票信息中的纳税人识别号错误"},
            { "09D10B", "口令锁定"},
            { "09D10C", "报税盘保存的税控盘数据类型已满"},
            { "09D10D", "税控盘中的发票领购信息已满"},
            { "09D10E", "开票金额不等于分类金额的合计"},
            { "09D10F", "发票类型已存在"},
            { "09D110", "发票类型错误、发票类型不存在"},
            { "09D111", "存储媒体已满，不能增加新的数据"},
            { "09D112", "开负数发票时原发票不存在"},
            { "09D114", "税务应用类型不存在"},
            { "09D115", "存储媒体已满，且发票明细数据不能自动滚存"},
            { "09D116", "税控盘保存的发票类型已满"},
            { "09D117", "未选择发票类型"},
            { "09D118", "时钟校准因子失效，重新报税"},
            { "09D119", "发票领购信息已存在"},
            { "09D11A", "开票信息中的主管税务机关错误"},
            { "09D11B", "汇总签名日期有误"},
            { "09D11C", "此发票已报税不能作废"},
            { "09D11D", "开负数发票超过限定天数"},
            { "09D11E", "验签失败发票份数超过限定张数"},
            { "09D11F", "超过离线开票限定时长"},
            { "09D120", "超过离线开票限定张数"},
            { "09D121", "超过离线开票限定金额"},
            { "09D122", "超过离线开票上传限定截止日期"},
        };

        /// <summary>
        /// xml文档
        /// </summary>
        private XmlDocument _doc;

        /// <summary>
        /// 构造xml文档
        /// </summary>
        /// <param name="id"></param>
        /// <param name="comment"></param>
        internal Skpc(string id, string comment)
        {
            // The declaration names gbk, and every reply is decoded as GBK too. The request string
            // itself is marshalled as ANSI by the DllImport's CharSet.
            _doc = new XmlDocument();
            _doc.AppendChild(_doc.CreateXmlDeclaration("1.0", "gbk", null));

            // Resulting shape: business(id, comment) holds body(yylxdm="1"), which holds input,
            // plus a verify element that is a sibling of body. AddNode appends only under input.
            var business = _doc.CreateElement("business");
            business.Attributes.Append(_doc.CreateAttribute("id")).Value = id;
            business.Attributes.Append(_doc.CreateAttribute("comment")).Value = comment;
            _doc.AppendChild(business);

            var body = _doc.CreateElement("body");
            body.Attributes.Append(_doc.CreateAttribute("yylxdm")).Value = "1";
            business.AppendChild(body);

            var input = _doc.CreateElement("input");
            body.AppendChild(input);

            var verify = _doc.CreateElement("verify");
            verify.InnerText = "VERIFY_CODE_PLACEHOLDER";
            business.AppendChild(verify);
        }

        /// <summary>
        /// 在input节点下增加子节点
        /// </summary>
        /// <param name="name">节点名</param>
        /// <param name="value">节点值</param>
        /// <returns></returns>
        internal XmlNode AddNode(string name, string value)
        {
            // The constructor guarantees this path exists. Nodes are appended in call order, and
            // adding the same name twice yields two elements.
            var inputNode = _doc.SelectSingleNode("business/body/input");
            var node = inputNode.AppendChild(_doc.CreateElement(name));
            node.InnerText = value;

            return node;
        }

        /// <summary>
        /// 增加XML文档的子节点
        /// </summary>
        /// <param name="node">子节点所在的节点</param>
        /// <param name="name">新增节点的名字</param>
        /// <param name="value">新增节点的值</param>
        /// <returns></returns>
        internal XmlNode AddChild(XmlNode node, string name, string value)
        {
            // The node passed in must belong to _doc, because AppendChild rejects an element
            // created by a different document.
            XmlNode res = node.AppendChild(_doc.CreateElement(name));
            res.InnerText = value;

            return res;
        }

        /// <summary>
        /// 在指定的节点下增加属性
        /// </summary>
        /// <param name="node">指定的节点</param>
        /// <param name="name">属性名</param>
        /// <param name="value">属性值</param>
        internal void AddAttribute(XmlNode node, string name, string value)
        {
            // XmlAttributeCollection.Append replaces an existing attribute of the same name, so
            // calling this twice keeps only the last value.
            node.Attributes.Append(_doc.CreateAttribute(name)).Value = value;
        }

        /// <summary>
        /// A 1 MiB reply buffer per instance, reused by OperateFPKJ, Operate and OperateFPZF.
        /// OperateFPCX is static and allocates its own.
        /// </summary>
        private byte[] _buffer = new byte[1024 * 1024];


        /// <summary>
        /// Sends once, with no retry. Otherwise it matches Operate: same mutex handling, error
        /// mapping, event and exception.
        /// </summary>
        internal void OperateFPKJ(bool triggerOperateFailed = true)
        {
            // If the named mutex already exists, CreateMutex opens that same mutex. Each path
            // below closes the handle exactly once.
            var handle = CreateMutex(IntPtr.Zero, false, "mutex_fenvovelv3_bw_operate");
            if (handle == IntPtr.Zero) { throw new Exception("CreateMutex failed"); }

            // uint.MaxValue waits forever. 0 means acquired. 0x80 means abandoned: a previous
            // owner exited without releasing, but this thread now owns the mutex, so it proceeds.
            uint wres = WaitForSingleObject(handle, uint.MaxValue);
            switch (wres)
            {
                case 0:
                case 0x00000080:
                    try
                    {
                        // Clearing matters because reply length varies. Bytes left from a longer
                        // earlier reply would follow the new text after a NUL, survive TrimEnd and
                        // break LoadXml.
                        for (int idx = 0; idx < _buffer.Length; idx++)
                        {
                            _buffer[idx] = 0;
                        }
                        int retCode = OperateDisk(_doc.InnerXml, _buffer);
                        _retDoc = new XmlDocument();
                        _retDoc.XmlResolver = null;
                        // Decodes the whole buffer and strips only the trailing NULs. XmlResolver
                        // is null so the reply cannot make the parser load external resources.
                        _retDoc.LoadXml(Encoding.GetEncoding("GBK").GetString(_buffer).TrimEnd('\0'));
                        var returnCode = _retDoc.SelectSingleNode("business/body/output/returncode");
                        if (returnCode == null)
                        {
                            throw new Exception("找不到returncode节点");
                        }
                        // A returncode that is not a number counts as failure too, not only a
                        // non-zero one.
                        if (!int.TryParse(returnCode.InnerText.Trim(), out retCode) || retCode != 0)
                        {
                            var returnMsg = _retDoc.SelectSingleNode("business/body/output/returnmsg");
                            var operateException = new Exception(returnMsg.InnerText);
                            operateException.Data["BusinessMsg"] = returnMsg.InnerText;
                            operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();

                            // Example: returncode "09d10b" gives key "09D10B". It is found, so the
                            // message becomes the table text, while BusinessCode keeps the
                            // original trimmed "09d10b".
                            string key = returnCode.InnerText.Trim().ToUpper();
                            if(_errMsg.ContainsKey(key))
                            {
                                string errMsg = _errMsg[key];
                                operateException = new Exception(errMsg);
                                operateException.Data["BusinessMsg"] = errMsg;
                                operateException.Data["BusinessCode"] = returnCode.InnerText.Trim() ;
                            }

                            // 触发事件
                            if (triggerOperateFailed && _operateFailed!=null)
                            {
                                var operateEventArgs = OperateEventArgs.MakeArgs(returnCode.InnerText.Trim(),
                                    returnMsg.InnerText,
                                    operateException);
                                _operateFailed(this, operateEventArgs);
                            }
                            throw operateException;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        // Release comes before close. In the default branch the wait did not
                        // acquire the mutex, so only the handle is closed.
                        ReleaseMutex(handle);
                        CloseHandle(handle);
                    }
                    break;
                // Any other wait result, such as WAIT_FAILED (0xFFFFFFFF), ends the call with the
                // raw value in the message.
                default:
                    CloseHandle(handle);
                    throw new Exception($"WaitForSingleObject returns {wres}");
            }
        }

        /// <summary>
        /// 向税控盘发起请求
        /// </summary>
        internal void Operate(bool triggerOperateFailed = true)
        {
            // Like OperateFPKJ, except that a failing reply is resent while canRetry allows it.
            // Only the last reply is reported when retries run out.
            var handle = CreateMutex(IntPtr.Zero, false, "mutex_fenvovelv3_bw_operate");
            if (handle == IntPtr.Zero) { throw new Exception("CreateMutex failed"); }

            uint wres = WaitForSingleObject(handle, uint.MaxValue);
            switch (wres)
            {
                case 0:
                case 0x00000080:
                    try
                    {
                        int retry = 0;
                        XmlNode returnCode = null;
                        XmlNode returnMsg = null;
                        while (true)
                        {
                            for (int idx = 0; idx < _buffer.Length; idx++)
                            {
                                _buffer[idx] = 0;
                            }
                            int retCode = OperateDisk(_doc.InnerXml, _buffer);
                            _retDoc = new XmlDocument();
                            _retDoc.XmlResolver = null;
                            _retDoc.LoadXml(Encoding.GetEncoding("GBK").GetString(_buffer).TrimEnd('\0'));
                            returnCode = _retDoc.SelectSingleNode("business/body/output/returncode");
                            if (returnCode == null)
                            {
                                throw new Exception("找不到returncode节点");
                            }
                            // Success returns straight out of the loop. The finally block still
                            // releases and closes the mutex.
                            if (int.TryParse(returnCode.InnerText.Trim(), out retCode) && retCode == 0) { return; }

                            returnMsg = _retDoc.SelectSingleNode("business/body/output/returnmsg");
                            // The value passed is the count before increment, so the first failure
                            // passes 0. Values 0 to 9 allow a retry and 10 stops, giving at most
                            // 11 sends in total.
                            if (!canRetry(retry++)) { break; }

                            // retry has already been incremented here, so the first logged line
                            // says retry times 1.
                            var info = string.Format("{0}----retCode:{1},retmsg:{2},retry times:{3}\r\n", DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), returnCode.InnerText, returnMsg.InnerText, retry);
                            // Each day gets its own log file in a log folder under the user's
                            // Personal folder. The folder is created on first use.
                            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FenvoVelClientV2", "log");
                            var logFileName = string.Format("hwc_skpc_{0}.txt", DateTime.Now.ToString("yyyyMMdd"));

                            if (!Directory.Exists(logFolder))
                            {
                                Directory.CreateDirectory(logFolder);
                            }

                            string logFullPath = Path.Combine(logFolder, logFileName);
                            File.AppendAllText(logFullPath, info);
                            // Sleeps 300 ms before resending the same document, while still
                            // holding the mutex. Other processes therefore wait through up to ten
                            // such pauses, about 3 s.
                            Thread.Sleep(300);
                        }

                        // returnCode and returnMsg come from the last reply of the loop. The
                        // exception is built the same way as in OperateFPKJ.
                        var operateException = new Exception(returnMsg.InnerText);
                        operateException.Data["BusinessMsg"] = returnMsg.InnerText;
                        operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();
                        var errMsg = returnCode.InnerText.Trim().ToUpper();
                        if (_errMsg.ContainsKey(errMsg))
                        {
                            var newErrMsg = _errMsg[errMsg];
                            operateException = new Exception(newErrMsg);
                            operateException.Data["BusinessMsg"] = newErrMsg;
                            operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();
                        }

                        // 触发事件
                        if (triggerOperateFailed && _operateFailed != null)
                        {
                            var operateEventArgs = OperateEventArgs.MakeArgs(returnCode.InnerText.Trim(),
                                returnMsg.InnerText,
                                operateException);
                            _operateFailed(this, operateEventArgs);
                        }
                        throw operateException;

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        ReleaseMutex(handle);
                        CloseHandle(handle);
                    }
                default:
                    CloseHandle(handle);
                    throw new Exception($"WaitForSingleObject returns {wres}");
            }
        }



        /// <summary>
        /// 调用税控接口
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fplxdm">发票类型代码</param>
        /// <returns></returns>
        internal static string OperateFPCX(string xml, string fplxdm)
        {
            // Sends a caller-supplied XML string rather than an instance's document, so it needs
            // no instance. It makes no retry and raises no event. On success it adds fplxdm and
            // sblx="2" under output and returns the whole reply as text.
            var handle = CreateMutex(IntPtr.Zero, false, "mutex_fenvovelv3_bw_operate");
            if (handle == IntPtr.Zero) { throw new Exception("CreateMutex failed"); }

            uint wres = WaitForSingleObject(handle, uint.MaxValue);
            switch (wres)
            {
                case 0:
                case 0x00000080:
                    try
                    {
                        // A fresh array is zero-filled by the runtime, so no clearing loop is
                        // needed here.
                        byte[] buffer = new byte[1024 * 1024];
                        int retCode = OperateDisk(xml, buffer);
                        var xmlstr = Encoding.GetEncoding("GBK").GetString(buffer).TrimEnd('\0');

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(xmlstr);
                        var returnCode = doc.SelectSingleNode("business/body/output/returncode");
                        if (returnCode == null)
                        {
                            throw new Exception("找不到returncode节点");
                        }
                        // An unknown failure code is not mapped through _errMsg here: the disk's
                        // own returnmsg becomes the exception message.
                        if (!int.TryParse(returnCode.InnerText.Trim(), out retCode) || retCode != 0)
                        {
                            var returnMsg = doc.SelectSingleNode("business/body/output/returnmsg");
                            var operateException = new Exception(returnMsg.InnerText);
                            operateException.Data["BusinessMsg"] = returnMsg.InnerText;
                            operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();
                            throw operateException;
                        }
                        // 在output节点下添加开票类别信息
                        var outputNode = doc.SelectSingleNode("business/body/output");
                        var node1 = doc.CreateElement("fplxdm");
                        node1.InnerText = fplxdm;
                        outputNode.AppendChild(node1);
                        // The new nodes go after the reply's existing output children.
                        var node2 = doc.CreateElement("sblx");
                        node2.InnerText = "2";
                        outputNode.AppendChild(node2);
                        xmlstr = doc.InnerXml;

                        return xmlstr;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        ReleaseMutex(handle);
                        CloseHandle(handle);
                    }
                default:
                    CloseHandle(handle);
                    throw new Exception($"WaitForSingleObject returns {wres}");
            }
        }

        /// <summary>
        /// Same retry, logging and error handling as Operate, plus a raw-byte fix-up of the reply
        /// before it is parsed.
        /// </summary>
        internal void OperateFPZF(bool triggerOperateFailed = true)
        {
            var handle = CreateMutex(IntPtr.Zero, false, "mutex_fenvovelv3_bw_operate");
            if (handle == IntPtr.Zero) { throw new Exception("CreateMutex failed"); }

            uint wres = WaitForSingleObject(handle, uint.MaxValue);
            switch (wres)
            {
                case 0:
                case 0x00000080:
                    try
                    {
                        int retry = 0;
                        XmlNode returnCode = null;
                        XmlNode returnMsg = null;
                        while (true)
                        {
                            for (int idx = 0; idx < _buffer.Length; idx++)
                            {
                                _buffer[idx] = 0;
                            }
                            int retCode = OperateDisk(_doc.InnerXml, _buffer);

                            // Scans raw bytes before GBK decoding. The bound Length-6 keeps i+6
                            // inside the buffer. Wherever the fixed six-byte sequence is followed
                            // by a byte below 0x30, that byte is raised by 0x30, so for example
                            // 0x02 becomes 0x32.
                            for (int i = 0; i < _buffer.Length - 6; i++)
                            {
                                if (_buffer[i] == 0x3c && _buffer[i + 1] == 0x7a && _buffer[i + 2] == 0x66 && _buffer[i + 3] == 0x66 && _buffer[i + 4] == 0x73 && _buffer[i + 5] == 0x3e && _buffer[i + 6] < 0x30)
                                {
                                    _buffer[i + 6] += 0x30;
                                }
                            }

                            _retDoc = new XmlDocument();
                            _retDoc.XmlResolver = null;
                            _retDoc.LoadXml(Encoding.GetEncoding("GBK").GetString(_buffer).TrimEnd('\0'));
                            returnCode = _retDoc.SelectSingleNode("business/body/output/returncode");
                            if (returnCode == null)
                            {
                                throw new Exception("找不到returncode节点");
                            }
                            if (int.TryParse(returnCode.InnerText.Trim(), out retCode) && retCode == 0) { return; }

                            returnMsg = _retDoc.SelectSingleNode("business/body/output/returnmsg");
                            // Post-increment here works as it does in Operate, allowing at most 11
                            // sends.
                            if (!canRetry(retry++)) { break; }

                            var info = string.Format("{0}----retCode:{1},retmsg:{2},retry times:{3}\r\n", DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), returnCode.InnerText, returnMsg.InnerText, retry);
                            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FenvoVelClientV2", "log");
                            var logFileName = string.Format("hwc_skpc_{0}.txt", DateTime.Now.ToString("yyyyMMdd"));

                            if (!Directory.Exists(logFolder))
                            {
                                Directory.CreateDirectory(logFolder);
                            }

                            string logFullPath = Path.Combine(logFolder, logFileName);
                            File.AppendAllText(logFullPath, info);
                            Thread.Sleep(300);
                        }

                        var operateException = new Exception(returnMsg.InnerText);
                        operateException.Data["BusinessMsg"] = returnMsg.InnerText;
                        operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();
                        var errMsg = returnCode.InnerText.Trim().ToUpper();
                        if (_errMsg.ContainsKey(errMsg))
                        {
                            var newErrMsg = _errMsg[errMsg];
                            operateException = new Exception(newErrMsg);
                            operateException.Data["BusinessMsg"] = newErrMsg;
                            operateException.Data["BusinessCode"] = returnCode.InnerText.Trim();
                        }

                        // 触发事件
                        if (triggerOperateFailed && _operateFailed != null)
                        {
                            var operateEventArgs = OperateEventArgs.MakeArgs(returnCode.InnerText.Trim(),
                                returnMsg.InnerText,
                                operateException);
                            _operateFailed(this, operateEventArgs);
                        }
                        throw operateException;

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        ReleaseMutex(handle);
                        CloseHandle(handle);
                    }
                default:
                    CloseHandle(handle);
                    throw new Exception($"WaitForSingleObject returns {wres}");
            }
        }

        /// <summary>
        /// 如果返回09c000 或者096a80 则再次调用
        /// </summary>
        /// <param name="times"></param>
        /// <returns></returns>
        private bool canRetry(int times)
        {
            // Re-reads the reply from _retDoc. It allows a retry when either of two codes appears,
            // matched lowercase in returnmsg or upper-cased in returncode, and times is below 10.
            string retCode = _retDoc.SelectSingleNode("business/body/output/returncode").InnerText.ToUpper();
            string retMsg = _retDoc.SelectSingleNode("business/body/output/returnmsg").InnerText;
            return (retMsg.Contains("09c000") || retMsg.Contains("096a80") || retCode.Contains("09C000") || retCode.Contains("096A80")) && times < 10;
        }

        /// <summary>
        /// 得到指定名称的节点
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal XmlNode GetNode(string name)
        {
            // Reads from the most recent reply and returns null when the node is absent. name goes
            // into the XPath unchanged, so "a/b" reaches a nested node.
            return _retDoc.SelectSingleNode("business/body/output/" + name);
        }

        /// <summary>
        /// 得到指定名称的节点的值
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal string GetValue(string name)
        {
            var node = GetNode(name);

            // Unlike GetNode, absence is an error here. The message names the missing node.
            if (node == null) { throw new Exception("找不到节点" + name); }

            return node.InnerText;
        }

        /// <summary>
        /// Replaced on every send attempt, and it keeps the last reply even after a failure.
        /// GetValue called after a caught exception therefore reads the failing reply.
        /// </summary>
        private XmlDocument _retDoc;
    }
}
