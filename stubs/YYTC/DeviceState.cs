// Shared by the device stand-ins YYTC (HX tax card), YYTK (UKey) and YYTCSvr (HX server key), which stand in
// for vendor assemblies not in the repo: the state of one tax device. It is read from <TAXDEVICE_HOME>/<NAME>.ini
// (the program folder when unset; key=value lines: nsrsbh, skpbh, jqbh, skpkl, certPassword, swjgdm, swjgmc,
// offlineHours, offlineLimit, invLimit and one blank-invoice volume per channel, stock.<CHANNEL>=fpdm,first
// number,count,yyyyMMdd) and then kept in memory: numbers given out, issued, voided and uploaded
// invoices, red-letter forms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace YYTC
{
    internal class DeviceState
    {
        internal class Volume
        {
            public string Channel, Fpdm;
            public long First;
            public int Count, Used;
            public DateTime BuyDate;
            public long Next { get { return First + Used; } }
        }

        internal class Invoice
        {
            public string Channel, Fpdm, Fphm, Gfmc, Gfsh, Gfdzdh, Gfyhzh, Xfmc, Xfsh, Xfdzdh, Xfyhzh, Je, Se, Kpr, Skr, Fhr, Bz, Mw, Jym, Yfpdm, Yfphm;
            public DateTime Kprq;
            public Dictionary<string, string> Car = new Dictionary<string, string>();
            public List<Dictionary<string, string>> Items = new List<Dictionary<string, string>>();
            public bool Wasted, Uploaded;
        }

        /// <summary>明细行的项目与各格式中的节点名（电子发票|纸质发票）</summary>
        private static readonly Dictionary<string, string> LineKeys = new Dictionary<string, string>
        {
            { "dw", "DW|Jldw" }, { "ggxh", "GGXH|Ggxh" }, { "se", "SE|Se" }, { "sl", "SL|Slv" }, { "xmsl", "XMSL|Sl" },
            { "spbm", "SPBM|Spbm" }, { "xmdj", "XMDJ|Dj" }, { "xmje", "XMJE|Je" }, { "kce", "KCE|Kce" }
        };
        /// <summary>机动车发票的车辆项目（jdcbusiness/body 的节点名）</summary>
        private static readonly string[] CarKeys = { "cllx", "cpxh", "cd", "clsbdh", "fdjhm", "jkzmsh", "sjdh", "xcrs", "dw", "hgzh" };
        private static readonly Dictionary<string, DeviceState> devices = new Dictionary<string, DeviceState>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public readonly List<Volume> Volumes = new List<Volume>();
        public readonly List<Invoice> Invoices = new List<Invoice>();
        private readonly List<XElement> redForms = new List<XElement>();
        private bool uploading;

        /// <summary>The device NAME present now, or null when its state file is missing.</summary>
        public static DeviceState Get(string name)
        {
            lock (devices)
            {
                var file = Path.Combine(Environment.GetEnvironmentVariable("TAXDEVICE_HOME") ?? AppDomain.CurrentDomain.BaseDirectory, name + ".ini");
                DeviceState device;
                if (!devices.TryGetValue(file, out device) && File.Exists(file))
                {
                    device = new DeviceState(File.ReadAllLines(file));
                    devices[file] = device;
                }
                return File.Exists(file) ? device : null;
            }
        }

        private DeviceState(string[] lines)
        {
            foreach (var line in lines)
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim(), value = line.Substring(i + 1).Trim();
                values[key] = value;
                if (!key.StartsWith("stock.")) continue;
                var parts = value.Split(',');
                Volumes.Add(new Volume
                {
                    Channel = key.Substring(6),
                    Fpdm = parts[0],
                    First = long.Parse(parts[1]),
                    Count = int.Parse(parts[2]),
                    BuyDate = parts.Length > 3 ? DateTime.ParseExact(parts[3], "yyyyMMdd", null) : DateTime.Today
                });
            }
        }

        public string this[string key]
        {
            get { string value; return values.TryGetValue(key, out value) ? value : string.Empty; }
        }

        public double Number(string key)
        {
            double value;
            double.TryParse(this[key], out value);
            return value;
        }

        /// <summary>The licence seed: the device tax number, encoded.</summary>
        public string Seed()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(this["nsrsbh"]));
        }

        public Volume Current(string channel)
        {
            return Volumes.FirstOrDefault(v => v.Channel == channel && v.Used < v.Count);
        }

        /// <summary>Issues the next blank invoice of the channel for the request XML.</summary>
        public Invoice Issue(string channel, string xml)
        {
            lock (this)
            {
                var volume = Current(channel);
                if (volume == null)
                    throw new Exception("没有可用的空白发票：" + channel);
                var inv = new Invoice
                {
                    Channel = channel,
                    Fpdm = volume.Fpdm,
                    Fphm = volume.Next.ToString().PadLeft(8, '0'),
                    Kprq = DateTime.Now,
                    Xfsh = this["nsrsbh"],
                    Uploaded = uploading
                };
                // 请求报文按程序发出的格式读取（节点名区分大小写）：电子发票 business/REQUEST_COMMON_FPKJ，
                // 纸质发票 Kp/Fpxx/Fpsj/Fp，机动车 business/body；明细行为 COMMON_FPKJ_XMXX 或 Sph
                var doc = XDocument.Parse(xml);
                Func<XElement, bool> isLine = e => e.Name.LocalName == "COMMON_FPKJ_XMXX" || e.Name.LocalName == "Sph";
                var lines = doc.Descendants().Where(isLine).ToList();
                Func<IEnumerable<XElement>, string, string> pick = (nodes, names) => nodes.Where(e => names.Split('|').Contains(e.Name.LocalName))
                    .Select(e => e.Value.Trim()).FirstOrDefault() ?? string.Empty;
                var head = doc.Descendants().Where(e => !e.HasElements && !e.Ancestors().Any(isLine)).ToList();
                Func<string, string> find = names => pick(head, names);
                foreach (var line in lines)
                    inv.Items.Add(LineKeys.ToDictionary(k => k.Key, k => pick(line.Elements(), k.Value)));
                Func<string, string, string> total = (names, key) => find(names) != string.Empty ? find(names)
                    : inv.Items.Sum(i => { double v; double.TryParse(i[key], out v); return v; }).ToString("0.00");
                inv.Gfmc = find("GMF_MC|Gfmc|gfdwmc|gfmc"); inv.Gfsh = find("GMF_NSRSBH|Gfsh|gfdwsbh"); inv.Gfdzdh = find("GMF_DZDH|Gfdzdh");
                inv.Gfyhzh = find("GMF_YHZH|Gfyhzh"); inv.Xfmc = find("XSF_MC|Xfmc"); inv.Xfdzdh = find("XSF_DZDH|Xfdzdh"); inv.Xfyhzh = find("XSF_YHZH|Xfyhzh");
                inv.Je = total("HJJE|bhsj", "xmje"); inv.Se = total("HJSE|zzsse", "se"); inv.Kpr = find("KPR|Kpr|kpr"); inv.Skr = find("SKR|Skr");
                inv.Fhr = find("FHR|Fhr"); inv.Bz = find("BZ|Bz"); inv.Yfpdm = find("YFP_DM|yfpdm"); inv.Yfphm = find("YFP_HM|yfphm");
                foreach (var key in CarKeys)
                    inv.Car[key] = find(key);
                var hash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(inv.Fpdm + inv.Fphm + inv.Je + inv.Se + inv.Gfsh + this["nsrsbh"]));
                inv.Mw = Convert.ToBase64String(hash);
                inv.Jym = string.Concat(hash.Take(10).Select(b => (b % 100).ToString("00")));
                volume.Used++;
                Invoices.Add(inv);
                return inv;
            }
        }

        /// <summary>The invoice's lines keyed by a wrapper's item keys, given for dw, ggxh, se, sl, xmsl, spbm, xmdj, xmje
        /// and kce (kce only where the line has one).</summary>
        public static List<Dictionary<TKey, string>> Items<TKey>(Invoice inv, params TKey[] keys)
        {
            string[] names = { "dw", "ggxh", "se", "sl", "xmsl", "spbm", "xmdj", "xmje", "kce" };
            return inv.Items.Select(line =>
            {
                var item = new Dictionary<TKey, string>();
                for (int i = 0; i < names.Length; i++)
                {
                    string v;
                    if (line.TryGetValue(names[i], out v) && v != string.Empty || i < names.Length - 1)
                        item[keys[i]] = v ?? string.Empty;
                }
                return item;
            }).ToList();
        }

        /// <summary>Keeps the issued invoice in the tax software's folder; false when it can't be written.</summary>
        public bool Store(Invoice inv, string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return false;
                File.AppendAllText(Path.Combine(folder, "fpxx.txt"), string.Join("\t", inv.Fpdm, inv.Fphm, inv.Kprq.ToString("yyyyMMddHHmmss"), inv.Je, inv.Se) + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Invoice Find(string fpdm, string fphm)
        {
            return Invoices.FirstOrDefault(i => i.Fpdm == fpdm && long.Parse(i.Fphm) == long.Parse(fphm));
        }

        private Invoice Issued(string channel, string fpdm, string fphm)
        {
            var inv = Find(fpdm, fphm);
            if (inv == null || inv.Channel != channel)
                throw new Exception(string.Format("发票不存在：{0} {1}", fpdm, fphm));
            return inv;
        }

        /// <summary>Voids an issued invoice; false when it is already void.</summary>
        public bool Waste(string channel, string fpdm, string fphm)
        {
            var inv = Issued(channel, fpdm, fphm);
            if (inv.Wasted) return false;
            inv.Wasted = true;
            return true;
        }

        public void Print(string channel, string fpdm, string fphm)
        {
            Issued(channel, fpdm, fphm);
        }

        public void StartUpload()
        {
            uploading = true;
            Invoices.ForEach(i => i.Uploaded = true);
        }

        public void StopUpload()
        {
            uploading = false;
        }

        public IEnumerable<Invoice> Offline(string channel)
        {
            return Invoices.Where(i => !i.Uploaded && (channel == null || i.Channel == channel));
        }

        public double OfflineAmount(string channel)
        {
            return Offline(channel).Where(i => !i.Wasted).Sum(i => { double je; double.TryParse(i.Je, out je); return je; });
        }

        /// <summary>Takes the red-letter forms of the request, gives each a form number, and answers with them.</summary>
        public string UploadXXB(string xml)
        {
            var bills = XDocument.Parse(xml).Descendants("RedInvReqBill").ToList();
            foreach (var bill in bills)
            {
                bill.SetElementValue("ResBillNo", this["skpbh"] + (redForms.Count + 1).ToString().PadLeft(4, '0'));
                bill.SetElementValue("StatusDM", "TZD0000");
                bill.SetElementValue("StatusMC", "审核通过");
                bill.SetElementValue("Date", DateTime.Now.ToString("yyyyMMdd"));
                redForms.Add(bill);
            }
            return Reply(bills.Count > 0 ? "0000" : "-2", bills.Count > 0 ? "上传成功" : "没有红字信息表", bills);
        }

        public string DownloadXXB(string begin, string end, string xxbbh)
        {
            var bills = redForms.Where(b => string.IsNullOrEmpty(xxbbh)
                ? string.CompareOrdinal((string)b.Element("Date"), begin) >= 0 && string.CompareOrdinal((string)b.Element("Date"), end) <= 0
                : (string)b.Element("ResBillNo") == xxbbh).ToList();
            return Reply("00", "下载成功", bills);
        }

        public void CancelXXB(string xxbbh)
        {
            if (redForms.RemoveAll(b => (string)b.Element("ResBillNo") == xxbbh) == 0)
                throw new Exception("红字信息表不存在：" + xxbbh);
        }

        private static string Reply(string code, string mess, IEnumerable<XElement> bills)
        {
            return new XElement("FPXT", new XElement("OUTPUT", new XElement("CODE", code), new XElement("MESS", mess),
                new XElement("DATA", bills.Select(b => new XElement(b))))).ToString();
        }
    }
}
