/*
 * Keeps invoice requests, issued-invoice history, print logs, returned messages and stock warnings
 * in one local SQLite file, using Dapper, behind a single shared instance. The private constructor
 * creates any missing tables and indexes, then adds any missing columns. Those steps must finish
 * before the queries work, because several queries filter on the jqbh column that only the column
 * step creates. Most methods open a fresh connection per call and take the static reader/writer
 * lock: the reader lock for queries, the writer lock for changes. Changes run inside a
 * transaction. Failures are logged and the method returns null, 0, false or nothing instead of
 * throwing; IsColumnExist and the column step are the exceptions.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.DB
{
    /// <summary>
    /// Singleton data-access class. Callers reach it through GetInstance, and RefreshTerId is also
    /// callable statically. Requests live in Invoice_Apply until they are moved or copied into
    /// Invoice_His. Both tables are keyed in practice by Fpqqlsh, which is indexed but not declared
    /// unique, so several methods act on every row with a given Fpqqlsh.
    /// </summary>
    public sealed class Db
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Columns selected by GetInvoicePageInfo. Dapper maps result columns to InvoiceApply
        /// properties by name, so a column added here needs a matching property. jqbh is not
        /// selected; it is only used as a filter.
        /// </summary>
        private const string InvoiceApplyField = " Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired ";
        private const string PrintLogsField = " Id,Fpqqlsh,ts,FPDM ,FPHM,UserName, Status, ErrorMsg";
        /// <summary>
        /// Columns selected by GetInvoiceHisPageInfo for InvoiceHis. As with the apply list, Dapper
        /// matches them by name. jqbh is left out here too.
        /// </summary>
        private const string InvoiceHisField = " Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ,ReqBillNo";
        /// <summary>
        /// Removes every Invoice_Apply row with the given Fpqqlsh, not just one. DeleteApply,
        /// MoveApplyToHis and ProcessDbBeforeInvoice all use it.
        /// </summary>
        private const string DeleteApplyOfLsh = "delete from Invoice_Apply where Fpqqlsh = @lsh";
        /// <summary>
        /// 消费预警字段
        /// </summary>
        private const string InvoiceWarningItem = " Nsrsbh,EquipmentCode,WarningNumber,WaringItem,WarningTime,FPNumber";
        /// <summary>
        /// 回传信息表字段
        /// </summary>
        private const string InvoiceReturnMsg = " Id, Fpqqlsh, MqMessage, Status, ts ";

        /// <summary>
        /// ReaderWriterLock reads -1 as Timeout.Infinite, so every Acquire call below blocks until
        /// the lock is granted. It never gives up after a delay.
        /// </summary>
        private const int iTimeOut = -1;

        /// <summary>
        /// Static and shared by every thread that uses the single Db. Any number of readers may
        /// hold it at once, while a writer holds it alone. ReaderWriterLock tracks ownership per
        /// thread, so each method releases the lock in its own finally block on the thread that
        /// took it.
        /// </summary>
        private static ReaderWriterLock _rwlock = new ReaderWriterLock();

        /// <summary>
        /// Built the first time the class is touched. The constructor logs errors instead of
        /// throwing, so this instance exists even when table creation failed.
        /// </summary>
        private static readonly Db Instance = new Db();

        private Db()
        {
            #region 初始化数据库

            // Everything here, including the column step, shares one catch. A failure at any
            // statement skips the remaining statements and leaves the schema partly created.
            try
            {
                using (var connection = GetSqliteConnection())
                {
                    // A fresh Invoice_Apply already has PreFPDM, PreFPHM and IsInvoiceRepaired.
                    // IsInvoiceRepaired defaults to '0', which is what inserts get, since they
                    // never set it. The jqbh column is added later by ADDInvoice_applyNewColumn.
                    var applySql = "CREATE TABLE IF NOT EXISTS Invoice_Apply(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64), Fpjz varchar(1),Fplx varchar(1),Status varchar(20), ErrorMsg varchar(512), Data text, ts DATETIME DEFAULT CURRENT_TIMESTAMP ,PreFPDM varchar(12), PreFPHM varchar(8), IsInvoiceRepaired CHAR (1) DEFAULT(0) )";
                    var applyIndex = "CREATE INDEX IF NOT EXISTS apply_fpqqlsh ON Invoice_Apply (Fpqqlsh)";

                    // A fresh Invoice_His already includes ReqBillNo. Fpdm, Fphm and Kprq are
                    // plain text columns, and jqbh is again added by the column step. ts defaults
                    // to the current time when an insert gives no value.
                    var hisSql = "CREATE TABLE IF NOT EXISTS Invoice_His(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64),ReqBillNo varchar(32), Fpjz varchar(1),Fplx varchar(1),Status varchar(20),ErrorMsg varchar(512), Fpdm varchar(12), Fphm varchar(8), Kprq varchar(14), Data text, ts DATETIME DEFAULT CURRENT_TIMESTAMP )";

                    var returnDataSql =
                        "CREATE TABLE IF NOT EXISTS Invoice_ReturnMsg(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64),Status varchar(20),MqMessage text, ts DATETIME DEFAULT CURRENT_TIMESTAMP )";

                    var printlogSql =
                        "CREATE TABLE IF NOT EXISTS Invoice_PrintLog(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64),Status varchar(20),FPDM varchar(12), FPHM varchar(8),ts DATETIME DEFAULT CURRENT_TIMESTAMP,UserName varchar(80),ErrorMsg varchar(512))";


                    // Stores one row per warning raised for a taxpayer id and device code.
                    // WarningTime drives both the newest-first read and the seven-day cleanup.
                    var warningItemSql =
                        "CREATE TABLE IF NOT EXISTS Invoice_WarningItem(Id INTEGER PRIMARY KEY ASC, Nsrsbh varchar(64),EquipmentCode varchar(64),WaringItem varchar(512),WarningNumber INTEGER,FPNumber INTEGER,WarningTime DATETIME DEFAULT CURRENT_TIMESTAMP) ";

                    // Index for the many lookups by Fpqqlsh on the history table, such as
                    // GetInvoiceHisByFpqqlsh and the existence check in ProcessDbBeforeInvoice.
                    var hisLsh = "CREATE INDEX IF NOT EXISTS his_fpqqlsh ON Invoice_His (Fpqqlsh)";
                    // Composite index over invoice code and number, matching the pair filtered in
                    // IsInvoiceExistInHis.
                    var hisDmHm = "CREATE INDEX IF NOT EXISTS his_hm_dm ON Invoice_His (Fpdm, Fphm)";
                    var hisKprq = "CREATE INDEX IF NOT EXISTS his_kprq ON Invoice_His (Kprq)";

                    // This index name has no table prefix, unlike the others. SQLite index names
                    // share one namespace per database, so a new index must not reuse it.
                    var returnLsh = "CREATE INDEX IF NOT EXISTS fpqqlsh ON Invoice_ReturnMsg (Fpqqlsh)";

                    // Tables come first in this list because each CREATE INDEX needs its table to
                    // exist already. Moving an index above its table would make that statement
                    // fail and stop the rest.
                    var arrSql = new List<string>
                    {
                        applySql,
                        hisSql,
                        returnDataSql,
                        warningItemSql,
                        printlogSql,
                        applyIndex,
                        hisLsh,
                        hisDmHm,
                        hisKprq,
                        returnLsh,
                    };

                    // One command object is reused for each statement. IF NOT EXISTS turns every
                    // statement into a no-op on an existing database, so this setup is safe to
                    // repeat on every start of the process.
                    var sqliteCommand = new SQLiteCommand(connection);
                    foreach (var arr in arrSql)
                    {
                        sqliteCommand.CommandText = arr;
                        sqliteCommand.ExecuteNonQuery();
                    }
                }

                //增加新字段
                ADDInvoice_applyNewColumn();

            }
            catch (Exception ex)
            {
                // Catches failures from table creation and from the column step, including the
                // exception IsColumnExist rethrows. Only a log line is left; later methods then
                // fail and log on their own.
                logger.Error("DB Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }

            #endregion
        }

        /// <summary>
        /// Returns the one instance created by the static field. Every call gets the same object,
        /// so the lock and schema setup are shared.
        /// </summary>
        public static Db GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and disposes it in a using
        /// block. The folder is created first when missing. On any failure the error is logged and
        /// a plain Exception is thrown, so callers' catch blocks see that exception, not the SQLite
        /// one.
        /// </summary>
        private static SQLiteConnection GetSqliteConnection(bool open = true)
        {
            try
            {
                var folder = ConfigFileHelper.ConfigFolder();
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // The file name and location are fixed, so every connection in the process opens
                // the same database file. The journal mode is passed as part of this connection
                // string.
                var connectionString = "Data Source=" + folder + "/clientdb.dll;Version=3;PRAGMA journal_mode=WAL";

                var connection = new SQLiteConnection(connectionString);
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // ts、WarningTime 按写入的文本读出，不随系统区域格式化
                connection.Flags |= SQLiteConnectionFlags.UseConnectionTypes;
                connection.AddTypeMapping("DATETIME", DbType.String, false);
                return connection;
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }

            // Reached only after the catch runs, because the try returns on success.
            throw new Exception("创建数据库出错");
        }

        #region Apply相关
        /// <summary>
        /// 获取所有未开票信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<InvoiceApply> GetAllInvoiceApplys()
        {
            try
            {
                // The reader lock lets other reads run alongside this one but waits for any writer
                // to finish.
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Newest requests first by Id, capped at 10000 rows. Dapper's Query buffers by
                    // default, so all rows are read before the using block disposes the
                    // connection.
                    return connection.Query<InvoiceApply>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired  from Invoice_Apply order by id desc Limit 10000");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                // With the infinite wait, the lock is missing here only when acquiring it did not
                // succeed. The message then stands for that failure, not for a real timeout.
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // A failed read returns null, not an empty sequence, so callers must check for null
            // before enumerating.
            return null;
        }

        /// <summary>
        /// 分页查询未开票的信息
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="limit"></param>
        /// <param name="fplx"></param>
        /// <param name="fplsh"></param>
        /// <returns></returns>
        public IEnumerable<InvoiceApply> GetInvoicePageInfo(int startIndex, int limit, string fplx = "", string fplsh = "")
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    var fplxString = "";
                    var fplshString = "";
                    var whereString = "";
                    var filters = new List<string>();
                    var parameters = new DynamicParameters();
                    // A type of "0" means all types and adds no filter, the same as an empty
                    // string.
                    if (!string.IsNullOrEmpty(fplx) && fplx.ToString() != "0")
                    {
                        fplxString = "Fplx=@fplx";
                        parameters.Add("fplx", fplx);
                        filters.Add(fplxString);
                    }
                    if (!string.IsNullOrEmpty(fplsh))
                    {
                        // A substring match: the value is wrapped in % on both sides and passed as
                        // a parameter. For fplsh "AB" the pattern is %AB%, and any % or _ the user
                        // types also acts as a wildcard.
                        fplshString = "Fpqqlsh like @fplsh";
                        parameters.Add("fplsh", "%" + fplsh + "%");
                        filters.Add(fplshString);
                    }

                    // Rows are limited to the current tax device's id only when that id is set.
                    // With an empty id, rows of every device are listed. The jqbh column used here
                    // exists only after ADDInvoice_applyNewColumn has run.
                    var tax = AbstractTaxDevice.GetTaxDevice();
                    if (!string.IsNullOrEmpty(tax.TaxCardSettingId))
                    {
                        fplshString = "jqbh=@jqbh";
                        parameters.Add("jqbh", tax.TaxCardSettingId);
                        filters.Add(fplshString);
                    }

                    if (filters.Count > 0)
                    {
                        // Example: fplx "2", fplsh "AB", device id "D1". That gives "where
                        // Fplx=@fplx and Fpqqlsh like @fplsh and jqbh=@jqbh". With all three
                        // empty, whereString stays empty and every row is paged.
                        whereString = "where " + string.Join(" and ", filters.ToArray());
                    }
                    // limit and startIndex are ints written straight into the SQL text; the filter
                    // values go in as parameters. Example: startIndex 20 and limit 10 give rows 21
                    // to 30 in newest-first order.
                    return connection.Query<InvoiceApply>(string.Format("select {0} from Invoice_Apply {1} order by id desc Limit {2} offset {3}", InvoiceApplyField, whereString, limit, startIndex), parameters);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        /// <summary>
        /// 分页查询已开票的数据
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="limit"></param>
        /// <param name="fplx"></param>
        /// <param name="fplsh"></param>
        /// <returns></returns>
        public IEnumerable<InvoiceHis> GetInvoiceHisPageInfo(int startIndex, int limit, string fplx = "", string fplsh = "")
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    var fplxString = "";
                    var fplshString = "";
                    var whereString = "";
                    var filters = new List<string>();
                    var parameters = new DynamicParameters();
                    // Same filter building as GetInvoicePageInfo, applied to Invoice_His. A change
                    // to one page query's filters will only match the other if it is made in both.
                    if (!string.IsNullOrEmpty(fplx) && fplx.ToString() != "0")
                    {
                        fplxString = "Fplx=@fplx";
                        parameters.Add("fplx", fplx);
                        filters.Add(fplxString);
                    }
                    if (!string.IsNullOrEmpty(fplsh))
                    {
                        fplshString = "Fpqqlsh like @fplsh";
                        parameters.Add("fplsh", "%" + fplsh + "%");
                        filters.Add(fplshString);
                    }

                    // Device filter again, applied only when the id is not empty, like the apply
                    // page query.
                    var tax = AbstractTaxDevice.GetTaxDevice();
                    if (!string.IsNullOrEmpty(tax.TaxCardSettingId))
                    {
                        fplshString = "jqbh=@jqbh";
                        parameters.Add("jqbh", tax.TaxCardSettingId);
                        filters.Add(fplshString);
                    }

                    if (filters.Count > 0)
                    {
                        whereString = "where " + string.Join(" and ", filters.ToArray());
                    }
                    // Uses InvoiceHisField, so ReqBillNo and the issued code, number and date come
                    // back with each row.
                    return connection.Query<InvoiceHis>(string.Format("select {0} from Invoice_His {1} order by id desc Limit {2} offset {3}", InvoiceHisField, whereString, limit, startIndex), parameters);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        /// <summary>
        /// 获取已开具发票的数量
        /// </summary>
        /// <returns></returns>
        public int GetInvoiceHisPageCount()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    var tax = AbstractTaxDevice.GetTaxDevice();
                    // Unlike the page queries, the device filter here is always applied. An empty
                    // id counts only rows whose jqbh is '', and a null id matches no row under SQL
                    // null comparison. Paging totals from this count therefore follow a different
                    // rule than the page queries when the id is unset.
                    return connection.QueryFirstOrDefault<int>("select count(*) from Invoice_His where jqbh=@jqbh ", new { jqbh = tax.TaxCardSettingId });
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // Failure yields 0, the same as an empty table, so a count of 0 does not prove the
            // table is empty.
            return 0;
        }

        /// <summary>
        /// 获取上传发票的数量
        /// </summary>
        /// <returns></returns>
        public int GetInvoicePageCount()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    var tax = AbstractTaxDevice.GetTaxDevice();
                    // Same always-applied device filter as GetInvoiceHisPageCount, here over
                    // Invoice_Apply.
                    return connection.QueryFirstOrDefault<int>("select count(*) from Invoice_Apply where jqbh=@jqbh", new { jqbh = tax.TaxCardSettingId });
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // Returns 0 on any failure.
            return 0;
        }

        /// <summary>
        /// 获取所有未开票信息，未正式开票的
        /// </summary>
        /// <returns></returns>
        public IEnumerable<InvoiceApply> GetAllInvoiceApplysInprocess()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Picks requests still marked '开票中' whose ts is more than 60 seconds older
                    // than local now. Example: ts 90 seconds before now gives 90 > 60, so the row
                    // is returned; ts 30 seconds before is skipped. If ts cannot be parsed,
                    // strftime gives null and the row is excluded. At most 1000 rows, newest
                    // first.
                    return
                        connection.Query<InvoiceApply>(
                            "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired  from Invoice_Apply where Status = '开票中' and strftime('%s', datetime('now', 'localtime')) - strftime('%s', ts) > 60 order by id desc Limit 1000 ");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            //读取出错返回空
            return null;
        }

        /// <summary>
        /// 查询对应流水的信息
        /// </summary>
        /// <param name="fpqqlsh"></param>
        /// <returns></returns>
        public InvoiceApply GetInvoiceApplyByFpqqlsh(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    var tax = AbstractTaxDevice.GetTaxDevice();
                    // Fpqqlsh is not unique, so several rows may match. There is no order by, so
                    // the row returned is whichever one SQLite yields first.
                    var result = connection.Query<InvoiceApply>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired  from Invoice_Apply where Fpqqlsh = @lsh ", new { lsh = fpqqlsh });

                    // Dapper's buffered result is already a list, so the cast usually avoids
                    // copying; ToList is the fallback for other sequences.
                    var applys = result as IList<InvoiceApply> ?? result.ToList();
                    if (applys.Any())
                    {
                        return applys.First();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            // Null means either no row for this Fpqqlsh or a logged failure; callers cannot tell
            // the two apart.
            return null;
        }


        /// <summary>
        /// 更新申请表数据状态
        /// </summary>
        /// <param name="param"></param>
        public void UpdateInvoiceApply(InvoiceApply param)
        {
            try
            {
                // Writer lock: waits for all readers and any other writer, and blocks new ones
                // until it is released.
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Changes every row with this Fpqqlsh. Ts is written from param.Ts, which
                        // also resets the age that the 60-second queries measure.
                        var result = connection.Execute("update Invoice_Apply set Status = @status, ErrorMsg = @msg, Ts = @ts where Fpqqlsh = @lsh ",
                            new
                            {
                                status = param.Status,
                                msg = param.ErrorMsg,
                                ts = param.Ts,
                                lsh = param.Fpqqlsh
                            }, transaction: tran);
                        // A count of 0 means no row matched. That is not treated as an error, and
                        // nothing is inserted.
                        logger.Info("更新开票数量：" + result);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 更新红冲状态
        /// </summary>
        /// <param name="fpqqlsh"></param>
        /// <param name="status"></param>
        public void UpdateRepairSatus(string fpqqlsh, char status)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // status is written as a single char such as '1'. A row inserted without
                        // this column keeps the default '0'.
                        connection.Execute("update Invoice_Apply set IsInvoiceRepaired = @statu where Fpqqlsh = @lsh ",
                            new
                            {
                                statu = status,
                                lsh = fpqqlsh
                            }, transaction: tran);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 添加一条开票申请至申请表
        /// </summary>
        /// <param name="invoiceApply"></param>
        public void InsertInvoiceApply(InvoiceApply[] invoiceApply)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                // The lock is taken before this check, but the early return still goes through
                // finally, which releases it.
                if (invoiceApply == null)
                {
                    return;
                }
                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Example of duplicates inside the array: two requests share one Fpqqlsh.
                        // The loop deletes any old rows, then the insert adds both, leaving two
                        // rows for that Fpqqlsh.
                        foreach (var apply in invoiceApply)
                        {
                            // Each request is stamped with the current device id, which the insert
                            // below writes into jqbh.
                            apply.JQBH = AbstractTaxDevice.GetTaxDevice().TaxCardSettingId;

                            //删除旧的历史记录
                            var count = "select count(*) from Invoice_Apply where fpqqlsh = @lsh ";
                            // An existing request with the same Fpqqlsh is removed so that the
                            // insert below replaces it. All deletes finish before any insert.
                            if (connection.Query<int>(count, new { lsh = apply.Fpqqlsh }).FirstOrDefault() > 0)
                            {
                                //旧开票记录
                                var delete = "delete from Invoice_Apply where fpqqlsh = @lsh ";
                                if (connection.Execute(delete, new { lsh = apply.Fpqqlsh }) > 0)
                                {
                                    logger.Info("已经删除旧开票记录：" + apply.Fpqqlsh);
                                }

                            }
                        }

                        //开始插入新的
                        var result = connection.Execute("insert into Invoice_Apply(Fpqqlsh, Fpjz,Fplx,Status, ErrorMsg, Data, ts, PreFPDM, PreFPHM,jqbh) values(@Fpqqlsh, @Fpjz,@Fplx,@Status, @ErrorMsg, @Data, @Ts, @PreFPDM, @PreFPHM,@JQBH)", invoiceApply, transaction: tran);
                        // The count is the total across the array, because Dapper runs the insert
                        // once per element. Three requests give 3; an empty array gives 0.
                        logger.Info("插入开票数量：" + result);

                        // Commit makes the deletes and inserts visible together; a failure before
                        // this point leaves neither.
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 删除一条开票申请
        /// </summary>
        /// <param name="apply"></param>
        public void DeleteApply(InvoiceApply apply)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // apply must not be null. A null apply throws inside the try, which only
                        // logs it, and nothing is deleted.
                        if (connection.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction: tran) > 1)
                        {
                            logger.Info("成功删除开票申请：" + apply.Fpqqlsh);
                        }

                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        #endregion

        #region 打印相关

        /// <summary>
        /// 获取操作打印记录
        /// </summary>
        /// <returns></returns>
        public IEnumerable<PrintLogModel> GetAllPrintLogs()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Newest print logs first, capped at 10000 rows.
                    return connection.Query<PrintLogModel>("select  Id,Fpqqlsh,ts,FPDM ,FPHM,UserName, Status, ErrorMsg from Invoice_PrintLog order by id desc Limit 10000");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // On failure this returns an empty list, unlike the other list reads here, which
            // return null.
            return new List<PrintLogModel>();
        }

        /// <summary>
        /// 更新打印表数据状态
        /// </summary>
        /// <param name="param"></param>
        public void UpdatePrintLog(PrintLogModel param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Matches by fpqqlsh and writes status and errorMsg from the
                        // lowercase-named properties of PrintLogModel. FPDM, FPHM and ts are left
                        // unchanged.
                        connection.Execute("update Invoice_PrintLog set Status = @status, ErrorMsg = @msg where Fpqqlsh = @lsh ",
                            new
                            {
                                status = param.status,
                                msg = param.errorMsg,
                                lsh = param.fpqqlsh
                            }, transaction: tran);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 插入打印记录
        /// </summary>
        /// <param name="invoiceReturn"></param>
        public void InsertPrintLog(PrintLogModel invoiceReturn)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                // The null check comes after the lock is taken; returning here still releases it
                // in finally.
                if (invoiceReturn == null)
                {
                    return;
                }
                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        //旧打印记录
                        var delete = "delete from Invoice_PrintLog where fpqqlsh = @lsh ";
                        // Removes the earlier log for this Fpqqlsh so that the insert below leaves
                        // one current row for it.
                        connection.Execute(delete, new { lsh = invoiceReturn.fpqqlsh });


                        logger.Info("插入回传数据fpqqlsh:" + invoiceReturn.fpqqlsh + ",status:" + invoiceReturn.status);

                        //插入新的打印记录
                        connection.Execute("insert into Invoice_PrintLog(Fpqqlsh, Status, ErrorMsg, UserName,ts ,FPDM ,FPHM) values(@fpqqlsh, @status,@errorMsg,@userName,@ts, @fpdm, @fphm)", invoiceReturn, transaction: tran);

                        // Commit publishes the new log row. The insert parameters come from
                        // invoiceReturn's lowercase properties: fpqqlsh, status, errorMsg,
                        // userName, ts, fpdm and fphm.
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("InsertPrintLog Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        #endregion

        #region 历史开票记录相关
        /// <summary>
        /// 获取所有历史开票信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<InvoiceHis> GetAllInvoiceHises()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Newest history first by Id, capped at 10000 rows, across all devices.
                    return connection.Query<InvoiceHis>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ,ReqBillNo from Invoice_His order by id desc Limit 10000");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            // Null on failure, so callers must check it before enumerating.
            return null;
        }

        /// <summary>
        /// 查看是否存在相同的发票
        /// </summary>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <returns></returns>
        public bool IsInvoiceExistInHis(string fpdm, string fphm)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // LIKE with no wildcard in the values acts as equality, except that SQLite's
                    // LIKE ignores ASCII case. A % or _ inside fpdm or fphm widens the match.
                    var count = "select count(*) from Invoice_His where fpdm like @fpdm and fphm like @fphm ";
                    // True when at least one history row has this code and number. A failed query
                    // gives false, the same as no match.
                    return connection.Query<int>(count, new { fpdm = fpdm, fphm = fphm }).FirstOrDefault() > 0;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return false;
        }

        /// <summary>
        /// 更新开票状态
        /// </summary>
        /// <param name="param"></param>
        public bool UpdateInvoiceHisStatus(InvoiceHis param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Updates status and ts for every history row with this Fpqqlsh.
                        var result =
                            connection.Execute(
                                "update Invoice_His set Status = @status, Ts=@ts where Fpqqlsh=@lsh",
                                new { status = param.Status, ts = param.Ts, lsh = param.Fpqqlsh }, transaction: tran);
                        logger.Info("更新历史数量：" + result);
                        tran.Commit();
                        // Commit happens before this return. True means at least one row changed;
                        // 0 rows or an error give false.
                        return result >= 1;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException + "更新回传失败！");
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return false;
        }

        /// <summary>
        /// 查询开票请求的历史记录
        /// </summary>
        /// <param name="fpqqlsh"></param>
        /// <returns></returns>
        public InvoiceHis GetInvoiceHisByFpqqlsh(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Like GetInvoiceApplyByFpqqlsh: when several rows share the Fpqqlsh, the
                    // first one SQLite yields is returned.
                    var result = connection.Query<InvoiceHis>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ,ReqBillNo from Invoice_His where Fpqqlsh = @lsh ", new { lsh = fpqqlsh });

                    var applys = result as IList<InvoiceHis> ?? result.ToList();
                    if (applys.Any())
                    {
                        return applys.First();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            // Null means no history row for this request, or a logged failure.
            return null;
        }

        /// <summary>
        /// 将无法识别的开票申请删除，并插入一条开票历史
        /// </summary>
        /// <param name="apply"></param>
        /// <param name="his"></param>
        public void MoveApplyToHis(InvoiceApply apply, InvoiceHis his)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // First removes every pending request with this Fpqqlsh, inside the same
                        // transaction as the history change.
                        if (connection.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction: tran) > 1)
                        {
                            logger.Info("成功删除开票申请：" + apply.Fpqqlsh);
                        }

                        // Tries to update an existing history row for his.Fpqqlsh. The Fpqqlsh
                        // comes from his, not from apply, so the two arguments are expected to
                        // carry the same one.
                        long update = connection.Execute("update Invoice_His set Status = @status, ErrorMsg = @msg, ts=@ts where Fpqqlsh = @lsh", new { status = his.Status, msg = his.ErrorMsg, ts = his.Ts, lsh = his.Fpqqlsh }, transaction: tran);
                        logger.Info("更新历史数量：" + update);

                        // No history row yet, so one is inserted from his. Example: a request seen
                        // for the first time gives an update count of 0, so this branch runs.
                        if (update < 1)
                        {
                            // The device id is stamped only on this insert path; rows found by the
                            // update keep their jqbh.
                            his.JQBH = AbstractTaxDevice.GetTaxDevice().TaxCardSettingId;
                            // Dapper.Contrib's Insert returns the new row's id, which is what the
                            // log line shows.
                            update = connection.Insert<InvoiceHis>(his, tran);
                            logger.Info("插入历史编号：" + update);
                        }
                        // The delete and the update or insert commit together.
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 开票前处理数据库：已有历史记录返回false，处理中或已处理的申请先删除
        /// </summary>
        /// <param name="apply"></param>
        public bool ProcessDbBeforeInvoice(InvoiceApply apply)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        var lsh = apply.Fpqqlsh;
                        // A history row means the request was already handled. The method returns
                        // false without deleting anything, and the uncommitted transaction is
                        // rolled back when the using block disposes it.
                        if (connection.Query<InvoiceHis>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ,ReqBillNo from Invoice_His where Fpqqlsh = @lsh", new { lsh = lsh }).AsList().Count > 0)
                            return false;
                        // Looks up pending rows for the same Fpqqlsh; only the first row's status
                        // decides whether the pending rows are cleared.
                        var result = connection.Query<InvoiceApply>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired from Invoice_Apply where Fpqqlsh = @lsh", new { lsh = lsh });

                        var applys = result as IList<InvoiceApply> ?? result.ToList();
                        if (applys.Any())
                        {
                            var tmp = applys.First();
                            if (tmp != null)
                            {
                                // Only 开票中 or Fail requests are cleared. Other statuses are left in
                                // place. A null Status throws here and ends in the catch block,
                                // which returns true.
                                if (tmp.Status.Equals(InvoiceApplyEnum.开票中.ToString()) || tmp.Status.Equals(InvoiceApplyEnum.Fail.ToString()))
                                {
                                    // Removes every pending row for this Fpqqlsh, not only the one
                                    // whose status was checked.
                                    if (connection.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction: tran) > 1)
                                    {
                                        logger.Info("成功删除开票申请：" + lsh);
                                    }
                                }
                            }
                        }

                        tran.Commit();
                        // True means issuing may go ahead. That includes a pending row left in
                        // place because its status was neither '开票中' nor Fail.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
                // Any failure also returns true, so the caller goes ahead as if the checks had
                // passed.
                return true;
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }

                // Runs on every exit, including the false return and failures, after the writer
                // lock has been released.
                NoticeEventClass.RefreshInvoice();
            }
        }
        #endregion

        #region 申请超过1分钟
        /// <summary>
        /// 查询对应流水的信息
        /// </summary>
        /// <param name="fpqqlsh"></param>
        /// <returns></returns>
        public InvoiceApply GetInvoiceApplyByFpqqlshLimitTime(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Same lookup as GetInvoiceApplyByFpqqlsh, but only for rows whose ts is more
                    // than 60 seconds older than local now. Example: a request written 20 seconds
                    // ago returns null here.
                    var result = connection.Query<InvoiceApply>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ,PreFPDM ,PreFPHM ,IsInvoiceRepaired  from Invoice_Apply where Fpqqlsh = @lsh and strftime('%s', datetime('now', 'localtime')) - strftime('%s', ts) > 60", new { lsh = fpqqlsh });

                    var applys = result as IList<InvoiceApply> ?? result.ToList();
                    if (applys.Any())
                    {
                        return applys.First();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            return null;
        }

        /// <summary>
        /// 获取正在生成版式文件的历史的开票记录
        /// </summary>
        /// <returns></returns>
        public IEnumerable<InvoiceHis> GetInprocessHisData()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // History rows still marked '正在生成版式文件', at most 1000, in no stated order.
                    return connection.Query<InvoiceHis>("select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ,ReqBillNo from Invoice_His where Status = '正在生成版式文件' Limit 1000");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
                // The catch returns null directly; the finally block still runs and releases the
                // reader lock.
                return null;
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        #endregion

        #region 处理发票回传

        /// <summary>
        /// 获取开票回传记录
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public IEnumerable<InvoiceReturn> GetAllInvoiceReturnMsg(string status)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    // Oldest first by Id, so messages come back in insert order. The cap is 1000
                    // per call, and only messages with the given status are returned.
                    return connection.Query<InvoiceReturn>("select  Id, Fpqqlsh, MqMessage, Status, ts  from Invoice_ReturnMsg where  Status = @sta  order by id asc Limit 1000", new { sta = status });

                }
            }
            catch (Exception ex)
            {
                logger.Error("GetAllInvoiceReturnMsg Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // Null on failure; an empty sequence means there are no messages with that status.
            return null;
        }

        /// <summary>
        /// 更新回传信息表
        /// </summary>
        /// <param name="param"></param>
        public void UpdateInvoiceReturnMsg(InvoiceReturn param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Matches by Id, not by Fpqqlsh, so only the one message row changes even
                        // when several share a Fpqqlsh.
                        connection.Execute("update Invoice_ReturnMsg set Status = @status ,Ts = @ts where Id = @id ",
                            new
                            {
                                status = param.Status,
                                ts = param.Ts,
                                id = param.Id
                            }, transaction: tran);
                        // Fpqqlsh is used only in this log line.
                        logger.Info("更新回传状态 fpqqlsh:" + param.Fpqqlsh + ",status:" + param.Status + ",ID:" + param.Id);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("UpdateInvoiceReturnMsg Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 插入检测器回传的实时信息
        /// </summary>
        /// <param name="invoiceReturn"></param>
        public void InsertReturnMsg(InvoiceReturn invoiceReturn)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                // Null input returns after the lock is taken; finally still releases it.
                if (invoiceReturn == null)
                {
                    return;
                }
                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        logger.Info("插入回传数据fpqqlsh:" + invoiceReturn.Fpqqlsh + ",status:" + invoiceReturn.Status);
                        //开始新的回传数据
                        connection.Execute("insert into Invoice_ReturnMsg(Fpqqlsh,Status,  MqMessage, ts) values(@Fpqqlsh, @Status, @MqMessage, @Ts)", invoiceReturn, transaction: tran);

                        // The new Id is read back as the highest id in the table, inside the same
                        // transaction and under the writer lock. The caller's object is updated in
                        // place, so it can then be passed to UpdateInvoiceReturnMsg, which matches
                        // by Id.
                        invoiceReturn.Id =
                            connection.Query<int>("select  id from Invoice_ReturnMsg order by id desc limit 0,1").FirstOrDefault();
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("InsertReturnMsg Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        #endregion

        #region 发票消费预警相关
        /// <summary>
        /// 查询消费预警信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<FPRemainWarningItem> GetFPRemainWarningItem(string nsrsbh, List<string> equipments)
        {
            try
            {

                _rwlock.AcquireReaderLock(iTimeOut);

                // Dapper expands 'in @equipments' into one parameter per list element, so the
                // device codes never appear in the SQL text.
                string whereNsrsbh = "EquipmentCode in @equipments";

                string query = "select  Nsrsbh,EquipmentCode,WarningNumber,WaringItem,WarningTime,FPNumber" +
                               string.Format(" from Invoice_WarningItem where  Nsrsbh = @nsrsbh and  {0} order by WarningTime desc Limit 1000", whereNsrsbh);

                using (var connection = GetSqliteConnection())
                {
                    // Warnings for one taxpayer id and the given devices, newest WarningTime
                    // first, capped at 1000 rows.
                    return connection.Query<FPRemainWarningItem>(query, new { nsrsbh = nsrsbh, equipments = equipments });

                }
            }
            catch (Exception ex)
            {
                logger.Error("GetFPRemainWarningItem Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // Null on failure.
            return null;
        }

        /// <summary>
        /// 插入发票预警条目至数据库
        /// </summary>
        /// <param name="fpwarn"></param>
        public void InsertFPWarning(FPRemainWarningItem[] fpwarn)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                // Null input returns after the lock is taken; finally still releases it.
                if (fpwarn == null)
                {
                    return;
                }
                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Dapper runs the insert once per array element, all inside one
                        // transaction. Example: five warnings give result 5, and a failure midway
                        // commits none of them.
                        var result = connection.Execute("insert into Invoice_WarningItem(Nsrsbh,EquipmentCode,WarningNumber,FPNumber,WaringItem,WarningTime) values(@Nsrsbh,@EquipmentCode,@WarningNumber,@FPNumber,@WaringItem,@WarningTime)", fpwarn, transaction: tran);
                        logger.Info("插入预警条目数量：" + result);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }


        /// <summary>
        /// 删除超过七天的发票预警提醒
        /// </summary>
        public void DeleteFPWarningItem()
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Compares the local current time with WarningTime in days. Example: a
                        // warning 7.5 days old gives 7.5 >= 7 and is deleted; one 6.9 days old is
                        // kept.
                        var whereSql = "delete from Invoice_WarningItem where julianday(datetime(CURRENT_TIMESTAMP,'localtime'))- julianday(WarningTime) >= 7 ; ";

                        // The count of rows removed; 0 when nothing is old enough.
                        var result = connection.Execute(whereSql, transaction: tran);
                        if (result > 1)
                        {
                            logger.Info("成功删除超过七天的预警数据:" + result + "条");
                        }

                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        #endregion


        #region 公用刷新
        /// <summary>
        /// Static, and runs without taking _rwlock. Fills jqbh with deviceId on apply and history
        /// rows where it is null or empty, such as rows written before a device id was known. Rows
        /// that already have a device id are left unchanged.
        /// </summary>
        public static void RefreshTerId(string deviceId)
        {
            try
            {
                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        // Both updates share one transaction, so either both tables are filled or,
                        // on failure, neither is.
                        var result = connection.Execute("update Invoice_Apply set jqbh = @deviceId  where jqbh is null or jqbh=''", new
                        {
                            deviceId= deviceId
                        }, transaction: tran);
                        logger.Info("更新未开票表数量：" + result);
                        // Same fill for Invoice_His. Its count is logged separately from the apply
                        // count above.
                        result = connection.Execute("update Invoice_His  set jqbh = @deviceId  where jqbh is null or jqbh=''", new
                        {
                            deviceId = deviceId
                        }, transaction: tran); logger.Info("更新历史数量：" + result);
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }
        #endregion
        /// <summary>
        /// 红字信息申请更新至数据库
        /// </summary>
        /// <param name="his"></param>
        public void UpdateRedInfoUpload(InvoiceHis his)
        {
            try
            {
                // This method, too, runs without taking _rwlock. A null argument returns without
                // touching the database.
                if (his == null)
                {
                    return;
                }

                using (var connection = GetSqliteConnection())
                {
                    using (var tran = connection.BeginTransaction())
                    {
                        long update = 0;
                        // The code and number are overwritten only when both are present. Example:
                        // Fphm set but Fpdm empty takes the else branch, and the stored code and
                        // number stay as they were.
                        if (!string.IsNullOrEmpty(his.Fphm) && !string.IsNullOrEmpty(his.Fpdm))
                        {
                             update = connection.Execute("update Invoice_His set Status = @status, ErrorMsg = @msg, ts=@ts ,Fphm = @fphm , Fpdm = @fpdm  where Fpqqlsh = @lsh", new { status = his.Status, msg = his.ErrorMsg, ts = his.Ts, lsh = his.Fpqqlsh, fphm = his.Fphm, fpdm = his.Fpdm }, transaction: tran);

                        }
                        else
                        {
                             update = connection.Execute("update Invoice_His set Status = @status, ErrorMsg = @msg, ts=@ts  where Fpqqlsh = @lsh", new { status = his.Status, msg = his.ErrorMsg, ts = his.Ts, lsh = his.Fpqqlsh }, transaction: tran);

                        }

                        // ReqBillNo is written in a separate statement and only when non-empty, so
                        // an empty value never clears a stored one. It runs before the insert
                        // check below and matches nothing when no history row exists yet.
                        if (!string.IsNullOrEmpty(his.ReqBillNo))
                        {
                            connection.Execute("update Invoice_His set ReqBillNo=@reqbillno  where Fpqqlsh = @lsh", new { reqbillno = his.ReqBillNo, lsh = his.Fpqqlsh }, transaction: tran);
                        }
                        logger.Info("更新历史数量：" + update);

                        // Zero rows updated means there is no history row for this Fpqqlsh, so his
                        // is inserted as a new one. Unlike MoveApplyToHis, JQBH is not stamped
                        // here; whatever his carries is written.
                        if (update < 1)
                        {
                            update = connection.Insert<InvoiceHis>(his, tran);
                            logger.Info("插入红字申请表上传请求：" + update);
                        }
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }


        /// <summary> 
        /// 判断表中是否存在指定字段
        /// </summary> 
        /// <param name="tablename">表名</param> 
        /// <param name="columnname">字段名</param> 
        /// <returns>存在返回true</returns> 
        public bool IsColumnExist(string tablename, string columnname)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);

                var localSql = "PRAGMA table_info([" + tablename + "])";
               
                using (var connection = GetSqliteConnection())
                {
                    var reader = connection.ExecuteReader(localSql);
                    
                    var result = new DataTable();
                    result.Load(reader);
                    // DataTable.Select filters the loaded rows on the name field. Example: for
                    // columnname "jqbh" the filter is name = 'jqbh'.
                    var rows = result.Select("name = '" + columnname + "'");
                    return (rows != null && rows.Count() > 0);
                }
            }
            catch (Exception ex)
            {
                logger.Error("IsColumnExist Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
                // Unlike the other methods, this one rethrows, so a failure stops
                // ADDInvoice_applyNewColumn. The constructor's catch then logs it.
                throw ex;
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        /// <summary>
        /// 涉及两张表的添加字段
        /// </summary>
        public void ADDInvoice_applyNewColumn()
        {
            // Adds the later columns when they are missing. Each check opens its own connection
            // through IsColumnExist, alongside this one. On a fresh database the CREATE statements
            // already include PreFPDM, PreFPHM, IsInvoiceRepaired and ReqBillNo, so only the two
            // jqbh columns get added.
            using (var conn = GetSqliteConnection())
            {
                var command = conn.CreateCommand();

                // Each check-and-add pair stands alone. Running it again once the column exists
                // does nothing, so the method can run on every start.
                if (!IsColumnExist("Invoice_apply", "PreFPDM"))
                {
                    logger.Info("Invoice_apply新增字段PreFPDM");
                    command.CommandText = "alter table Invoice_apply add PreFPDM varchar(12);";
                    command.ExecuteNonQuery();
                }

                if (!IsColumnExist("Invoice_apply", "PreFPHM"))
                {
                    logger.Info("Invoice_apply新增字段PreFPHM");
                    command.CommandText = "alter table Invoice_apply add PreFPHM varchar(8);";
                    command.ExecuteNonQuery();
                }
                //Invoice_apply
                if (!IsColumnExist("Invoice_apply", "IsInvoiceRepaired"))
                {
                    logger.Info("Invoice_apply新增字段IsInvoiceRepaired");
                    // Existing rows receive the default '0' when this column is added, the same
                    // value new rows get.
                    command.CommandText = "alter table Invoice_apply add IsInvoiceRepaired CHAR (1) DEFAULT(0) ;";
                    command.ExecuteNonQuery();
                }
                // jqbh is required by the device filters, the counts and RefreshTerId. Until this
                // runs, those queries fail and return null or 0.
                if (!IsColumnExist("Invoice_apply", "jqbh"))
                {
                    logger.Info("Invoice_apply新增字段JQBH");
                    command.CommandText = "alter table Invoice_apply add jqbh varchar(30);";
                    command.ExecuteNonQuery();
                }
                //Invoice_His
                //新增字段
                if (!IsColumnExist("Invoice_His", "jqbh"))
                {
                    logger.Info("Invoice_His新增字段JQBH");
                    command.CommandText = "alter table Invoice_His add jqbh varchar(30);";
                    command.ExecuteNonQuery();
                }

                //红字申请数据 Invoice_His
                if (!IsColumnExist("Invoice_His", "ReqBillNo"))
                {
                    logger.Info("Invoice_His新增字段ReqBillNo");
                    command.CommandText = "alter table Invoice_His add ReqBillNo varchar(32);";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
