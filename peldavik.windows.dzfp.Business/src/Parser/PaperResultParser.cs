/*
 * Reads the text output of a tax-device issuing run and turns its last meaningful line into a
 * TaxMechResult. DoParser gets that line from GetLastline and then picks a format by its
 * punctuation. A line containing the full-width label "开具结果：" goes to ParseBw, which splits on
 * full-width commas and colons; any other line goes to ParseHx, which uses ASCII ',' and ':'. Both
 * parsers require a Fpqqlsh value and a bracketed timestamp, fill Returncode and Returnmsg, and on
 * Returncode "1" take FpDm and FpHm from the last two comma fields. Exceptions are logged and
 * become null.
 */
using System;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using System.Text.RegularExpressions;

namespace peldavik.windows.dzfp.Business.Parser
{
    class PaperResultParser : ITaxResultParser<TaxMechResult>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public TaxMechResult DoParser(string content)
        {
            try
            {
                if (string.IsNullOrEmpty(content))
                {
                    return null;
                }
                // GetLastline skips trailing blank lines and exit-marker lines, and it yields null
                // only when every line is blank.
                var line = GetLastline(content);
                if (line == null)
                {
                    return null;
                }

                // An ordinal search. Any line without the full-width label goes to the HX branch,
                // even one in neither format; ParseHx then finds no Fpqqlsh and returns null.
                var position = line.IndexOf("开具结果：", StringComparison.Ordinal);
                var fplx = "BW";
                if (position == -1)
                {
                    fplx = "HX";
                }

                if (fplx.Equals("HX"))
                {
                    return ParseHx(line);
                }

                if (fplx.Equals("BW"))
                {
                    return ParseBw(line);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}{Environment.NewLine}InnerException: {ex.InnerException}");
            }
            // This is reached only after an exception has been logged, since both branches return.
            return null;
        }

        /// <summary>
        /// Parses the full-width format. Only the first field holding the result label is used, and
        /// it supplies Returncode (everything after the label), Fpqqlsh (the text between "单据号："
        /// and the result label) and Kprq.
        /// </summary>
        private TaxMechResult ParseBw(string line)
        {
            TaxMechResult result = new TaxMechResult();
            try
            {
                string[] strs = line.Split('，');
                foreach (var str in strs)
                {
                    if (str.Contains("开具结果："))
                    {
                        var position = str.IndexOf("开具结果：", StringComparison.Ordinal);
                        result.Returncode = str.Substring(position + "开具结果：".Length);
                        // 单据号
                        var position2 = str.IndexOf("单据号：", StringComparison.Ordinal);
                        // The id must come before the result label in the same field, or the
                        // length position - start is negative, Substring throws and null is
                        // returned. Example: in "x单据号：A1开具结果：1", position2 is 1, start is 5 and
                        // position is 7, giving Fpqqlsh "A1" and Returncode "1".
                        if (position2 >= 0)
                        {
                            int start = position2 + "单据号：".Length;
                            result.Fpqqlsh = str.Substring(start, position - start);
                        }
                        // 开票时间
                        var idx1 = str.IndexOf('[');
                        var idx2 = str.IndexOf(']');
                        // The timestamp between '[' and ']' is reformatted as yyyyMMddHHmmss. A
                        // missing bracket or a bad date throws, and the catch then returns null.
                        result.Kprq = DateTime.Parse(str.Substring(idx1 + 1, idx2 - idx1 - 1)).ToString("yyyyMMddHHmmss");
                        break;
                    }
                }

                // 如果没有解析出流水号 则认为该行结果不正确 返回空
                if (result.Fpqqlsh == null)
                {
                    return null;
                }

                // Returncode "1" reads the message from the "对应发票信息：" field. Any other code,
                // including null, reads it from the "开具失败原因：" field instead. When no field
                // matches, Returnmsg stays null.
                if (result.Returncode != null && result.Returncode.Equals("1"))
                {
                    foreach (var str in strs)
                    {
                        if (str.Contains("对应发票信息："))
                        {
                            result.Returnmsg = str.Substring(str.IndexOf("对应发票信息：", StringComparison.Ordinal) + "对应发票信息：".Length);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var str in strs)
                    {
                        if (str.Contains("开具失败原因："))
                        {
                            result.Returnmsg = str.Substring(str.IndexOf("开具失败原因：", StringComparison.Ordinal) + "开具失败原因：".Length);
                            break;
                        }
                    }
                }

                if (result.Returncode != null && result.Returncode.Equals("1"))
                {
                    // With fewer than two fields this index is out of range, and the catch returns
                    // null.
                    result.FpDm = strs[strs.Length - 2];
                    result.FpHm = strs[strs.Length - 1];
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}{Environment.NewLine}InnerException: {ex.InnerException}");
                return null;
            }
            return result;
        }

        /// <summary>
        /// Parses the ASCII-punctuation format. Unlike ParseBw, Fpqqlsh runs from "单据号:" to the end
        /// of its field, and the result code is looked for in any field, not only the id field.
        /// Kprq comes from the brackets in the id field; a missing bracket or a bad date throws and
        /// yields null.
        /// </summary>
        private TaxMechResult ParseHx(string line)
        {
            TaxMechResult result = new TaxMechResult();
            try
            {
                string[] strs = line.Split(',');
                foreach (var str in strs)
                {
                    if (str.Contains("单据号:"))
                    {
                        result.Fpqqlsh = str.Substring(str.IndexOf("单据号:", StringComparison.Ordinal) + "单据号:".Length);
                        var idx1 = str.IndexOf('[');
                        var idx2 = str.IndexOf(']');
                        result.Kprq = DateTime.Parse(str.Substring(idx1 + 1, idx2 - idx1 - 1)).ToString("yyyyMMddHHmmss");
                        break;
                    }
                }

                // 如果没有解析出流水号 则认为该行结果不正确 返回空
                if (result.Fpqqlsh == null)
                {
                    return null;
                }

                foreach (var str in strs)
                {
                    if (str.Contains("开具结果:"))
                    {
                        result.Returncode = str.Substring(str.IndexOf("开具结果:", StringComparison.Ordinal) + "开具结果:".Length);
                        break;
                    }
                }
                // Same message rules as ParseBw: the info field for code "1", the failure-reason
                // field otherwise.
                if (result.Returncode != null && result.Returncode.Equals("1"))
                {
                    foreach (var str in strs)
                    {
                        if (str.Contains("对应发票信息:"))
                        {
                            result.Returnmsg = str.Substring(str.IndexOf("对应发票信息:", StringComparison.Ordinal) + "对应发票信息:".Length);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var str in strs)
                    {
                        if (str.Contains("开具失败原因:"))
                        {
                            result.Returnmsg = str.Substring(str.IndexOf("开具失败原因:", StringComparison.Ordinal) + "开具失败原因:".Length);
                            break;
                        }
                    }
                }

                // With fewer than two fields this index throws, and the catch returns null.
                if (result.Returncode != null && result.Returncode.Equals("1"))
                {
                    result.FpDm = strs[strs.Length - 2];
                    result.FpHm = strs[strs.Length - 1];
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}{Environment.NewLine}InnerException: {ex.InnerException}");
                return null;
            }
            return result;
        }

        /// <summary>
        /// Splits on Environment.NewLine (on Windows "\r\n") and walks backwards, skipping blank
        /// lines and lines equal to "退出批量开具". It returns the last other line, trimmed, or null when
        /// every line is blank. If the only non-blank lines are the exit marker, the marker itself
        /// is returned, because resultLine keeps the value set before continue.
        /// </summary>
        private string GetLastline(string data)
        {
            string[] lines = Regex.Split(data, Environment.NewLine);
            string resultLine = null;
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line.Trim()))
                {
                    continue;
                }

                resultLine = line.Trim();
                if (resultLine == "退出批量开具")
                {
                    continue;
                }
                break;
            }
            return resultLine;
        }
    }
}
