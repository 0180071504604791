/*
 * Base for collecting issued invoices from an invoicing software database and turning each row
 * into GatherEinvoiceData. Derived classes supply the queries and the row conversion. GetSQL picks
 * the automatic or the range SQL builder depending on whether EndGatherTime is set, and GatherHX's
 * GetInvoiceDataTable runs the Sql property. GetEinvoiceDatas reads the table, optionally keeps
 * one row per invoice through Compare, converts each row, and drops null results. RowToEntity and
 * TryGetValue help the conversion by skipping missing columns and DBNull, and they absorb type
 * conversion failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NLog;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    /// <summary>
    /// 发票采集基类：从开票软件数据库读出发票，转换为税控规范数据
    /// </summary>
    public abstract class GatherInoviceData : IGatherData
    {
        /// <summary>
        /// Shared static logger; derived classes such as GatherHX log through it.
        /// </summary>
        public static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 开票软件目录
        /// </summary>
        public string DBDir { get; set; }
        /// <summary>
        /// Joined with Spbh to locate the database folder in GatherHX.
        /// </summary>
        public string Nsrsbh { get; set; }
        /// <summary>
        /// 税盘编号
        /// </summary>
        public string Spbh { get; set; }
        /// <summary>
        /// 上次采集时间（自动采集）
        /// </summary>
        public DateTime GatherTime { get; set; }
        /// <summary>
        /// 采集时间范围（手动采集）
        /// </summary>
        public DateTime StartGatherTime { get; set; }
        /// <summary>
        /// Left at default(DateTime) for automatic gathering; any other value makes GetSQL call
        /// GetMonthSql.
        /// </summary>
        public DateTime EndGatherTime { get; set; }
        public int InvoiceType { get; set; }
        /// <summary>
        /// Query text that GatherHX.GetInvoiceDataTable runs; it must be set before
        /// GetEinvoiceDatas.
        /// </summary>
        public string Sql { get; set; }
        /// <summary>
        /// 发票字段映射：属性名 -> 列名
        /// </summary>
        public Dictionary<string, string> FpxxFileds { get; set; }
        /// <summary>
        /// 明细字段映射：属性名 -> 列名
        /// </summary>
        public Dictionary<string, string> MXFileds { get; set; }
        /// <summary>
        /// When null, GetEinvoiceDatas keeps every row; BWCompare reduces the rows to one per
        /// invoice.
        /// </summary>
        public IEqualityComparer<DataRow> Compare { get; set; }

        /// <summary>
        /// StartGatherTime, EndGatherTime, InvoiceType, Sql, the field maps and Compare keep their
        /// defaults here.
        /// </summary>
        protected GatherInoviceData(string dbDir, DateTime gatherTime, string nsrsbh, string spbh)
        {
            DBDir = dbDir;
            GatherTime = gatherTime;
            Nsrsbh = nsrsbh;
            Spbh = spbh;
        }

        public abstract int GetCount(DateTime lastGatherTime);
        public abstract DataTable GetDataTable(string sql);
        public abstract DataTable GetInvoiceDataTable();
        public abstract GatherEinvoiceData DatarowToEinvoiceData(DataRow row);
        protected abstract void GetAutoSql();
        protected abstract void GetMonthSql();

        /// <summary>
        /// 设置了结束时间为手动采集（按时间范围），否则为自动采集（上次采集时间之后）
        /// </summary>
        protected void GetSQL()
        {
            // Only EndGatherTime decides; a range with an end but a default StartGatherTime still
            // goes to GetMonthSql.
            if (EndGatherTime == default(DateTime))
            {
                GetAutoSql();
            }
            else
            {
                GetMonthSql();
            }
        }

        public virtual List<GatherEinvoiceData> GetEinvoiceDatas()
        {
            // Null means the read failed; this is kept apart from an empty table.
            var table = GetInvoiceDataTable();
            if (table == null)
            {
                logger.Error("读取开票软件数据库失败");
                return null;
            }
            IEnumerable<DataRow> rows = table.Rows.Cast<DataRow>();
            //一张发票多行明细时只取一行
            if (Compare != null)
            {
                // Distinct keeps the first row it meets for each key, in table order, so a
                // multi-line invoice is converted from its first line; it is lazy and runs as the
                // loop enumerates.
                rows = rows.Distinct(Compare);
            }
            List<GatherEinvoiceData> list = new List<GatherEinvoiceData>();
            foreach (var row in rows)
            {
                // Null results from the derived conversion are dropped without logging.
                var data = DatarowToEinvoiceData(row);
                if (data != null)
                {
                    list.Add(data);
                }
            }
            logger.Info("采集到发票条数：" + list.Count);
            // An empty table gives an empty list, not null; null is returned only when the read
            // failed.
            return list;
        }

        /// <summary>
        /// 明细行性质为空的按正常行处理
        /// </summary>
        protected void ISFphxzVoild(GatherEinvoiceData data)
        {
            // Invoices without items are left unchanged.
            if (data.items == null)
            {
                return;
            }
            foreach (var item in data.items)
            {
                if (string.IsNullOrEmpty(item.fphxz))
                {
                    item.fphxz = "0";
                }
            }
        }

        /// <summary>
        /// 按映射把列值赋给对象的同名属性，缺列或空值不赋
        /// </summary>
        protected void RowToEntity(DataRow row, object entity, Dictionary<string, string> map)
        {
            // Uses the runtime type, so properties declared on a derived class are found.
            var type = entity.GetType();
            foreach (var item in map)
            {
                var property = type.GetProperty(item.Key);
                // Skipped cases are an unknown property name, a read-only property, an absent
                // column and DBNull; in each case the property keeps its earlier value.
                if (property == null || !property.CanWrite || !row.Table.Columns.Contains(item.Value) || row[item.Value] == DBNull.Value)
                {
                    continue;
                }
                try
                {
                    // Convert.ChangeType converts IConvertible values, for example the string
                    // "12.5" to decimal 12.5; a failure is logged as a warning and only that
                    // property is skipped, so the rest of the row is still filled.
                    property.SetValue(entity, Convert.ChangeType(row[item.Value], property.PropertyType));
                }
                catch (Exception ex)
                {
                    logger.Warn("字段" + item.Value + "转换失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same skip rules as RowToEntity but returns defaultValue instead; for example,
        /// TryGetValue(row, "col", 0m) gives 0 when col is missing, DBNull or not convertible.
        /// </summary>
        protected static T TryGetValue<T>(DataRow row, string column, T defaultValue)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(row[column], typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
