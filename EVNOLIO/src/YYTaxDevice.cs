/*
 * Wraps a tax-control device behind a process-wide singleton, and stores what it issues in local
 * SQLite stores under an install directory. CreateInstance first copies print settings, passwords
 * and network settings into static fields. On the first successful call it also measures the
 * signature length, reads device information and per-type monitoring data, creates a stopped
 * upload timer, and subscribes to the device's failure event. Most public operations take the
 * static skplock so that device calls run one at a time, then delegate to private helpers that
 * fill a Fpxx from the cached device information, call the device, and write rows to SQLite.
 * Errors in those helpers go to ExceptionFilter. Init and GetSeed are standalone license checks
 * keyed on the taxpayer number read with a password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using YYSqlite;
using EVNOLIO.Print;
namespace EVNOLIO
{
	/// <summary>
	/// All state is static, so every caller shares one device context. The private constructor
	/// leaves CreateInstance as the only way to obtain the instance.
	/// </summary>
	public class YYTaxDevice
	{
		/// <summary>
		/// These are the keys of _printArgs, where the suffix names the invoice type and QD marks
		/// list printing. CreateInstance and printFp spell the same keys as literals, so renaming a
		/// key means changing both places.
		/// </summary>
		private const string PRINTERNAME_PT = "printerNamePT";
		private const string PRINTERNAME_ZP = "printerNameZP";
		private const string PRINTERNAME_JS = "printerNameJS";
		private const string PRINTERNAME_JDC = "printerNameJDC";
		private const string PRINTERNAME_ESC = "printerNameESC";
		private const string PRINTERNAME_PTQD = "printerNamePTQD";
		private const string PRINTERNAME_ZPQD = "printerNameZPQD";
		private const string LEFTMARGIN_PT = "printerLeftMarginPT";
		private const string LEFTMARGIN_ZP = "printerLeftMarginZP";
		private const string LEFTMARGIN_JS = "printerLeftMarginJS";
		private const string LEFTMARGIN_JDC = "printerLeftMarginJDC";
		private const string LEFTMARGIN_ESC = "printerLeftMarginESC";
		private const string LEFTMARGIN_PTQD = "printerLeftMarginPTQD";
		private const string LEFTMARGIN_ZPQD = "printerLeftMarginZPQD";
		private const string TOPMARGIN_PT = "printerTopMarginPT";
		private const string TOPMARGIN_ZP = "printerTopMarginZP";
		private const string TOPMARGIN_JS = "printerTopMarginJS";
		private const string TOPMARGIN_JDC = "printerTopMarginJDC";
		private const string TOPMARGIN_ESC = "printerTopMarginESC";
		private const string TOPMARGIN_PTQD = "printerTopMarginPTQD";
		private const string TOPMARGIN_ZPQD = "printerTopMarginZPQD";
		private const bool OPERATE_EVENTS_ALLOW = true;
		private const bool OPERATE_EVENTS_DENY = false;
		/// <summary>
		/// padlock guards singleton creation and arglock guards copying arguments into the statics.
		/// skplock serializes device and database operations. certlock is only handed out through
		/// CertLock.
		/// </summary>
		private static readonly object padlock;
		private static readonly object arglock;
		private static readonly object skplock;
		private static readonly object certlock;
		/// <summary>
		/// Set once by CreateInstance and returned by every later call.
		/// </summary>
		private static YYTaxDevice _instance;
		private static string _certPassword;
		/// <summary>
		/// Device password, passed to every device query and copied into each Fpxx as skpkl.
		/// </summary>
		private static string _password;
		/// <summary>
		/// After CreateInstance this always ends with a backslash, so callers can append file names
		/// directly.
		/// </summary>
		private static string _directory;
		private static string _czy;
		/// <summary>
		/// Device information read once when the instance is created. Seller fields, the device
		/// number and the type-code list all come from it.
		/// </summary>
		private static SKPXXCX skpxx;
		/// <summary>
		/// Replaced as a whole on every CreateInstance call. printFp reads it by key, and a key
		/// that was never copied makes that lookup throw.
		/// </summary>
		private static Dictionary<string, object> _printArgs;
		private static System.Timers.Timer _timer;
		/// <summary>
		/// Set to 10000 ms by the static constructor and used as the timer period.
		/// </summary>
		private static double _interval;
		/// <summary>
		/// Filled per invoice type from JKSJCX during the first initialization. HaveAuth_DZFP and
		/// HaveAuth_DZZY test only whether the matching ptlx value is non-empty.
		/// </summary>
		internal static string ptlx_pt;
		internal static string ptlx_zy;
		internal static string ptlx_js;
		internal static string ptlx_dz;
		internal static string ptlx_dzzy;
		internal static string ptlx_jdc;
		internal static string ptxh_pt;
		internal static string ptxh_zy;
		internal static string ptxh_js;
		internal static string ptxh_dz;
		internal static string ptxh_dzzy;
		internal static string ptxh_jdc;
		/// <summary>
		/// Becomes true when newskkp.exe exists in the directory passed to CreateInstance.
		/// </summary>
		internal static bool _isNew = false;
		internal static bool _isXGM = false;
		/// <summary>
		/// Raised only for the two error codes accepted by OperateEventsAllowNotifyFilter. Other
		/// device failures are not forwarded.
		/// </summary>
		public event OperateEventHandler OperateFailed;
		internal static string InstallDirectory
		{
			get
			{
				return YYTaxDevice._directory;
			}
		}
		/// <summary>
		/// Runs on a timer thread. The timer is disabled for the length of each run, so with
		/// AutoReset on a slow upload does not overlap the next tick. The finally block re-arms it
		/// even when the upload throws.
		/// </summary>
		private static void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				YYTaxDevice._timer.Enabled = false;
				// When the device's taxpayer number is one of these listed values, the upload is
				// skipped and only the timer is re-armed.
				bool flag = YYTaxDevice.skpxx.nsrsbh == "111222333456111" || YYTaxDevice.skpxx.nsrsbh == "111222333456222" || YYTaxDevice.skpxx.nsrsbh == "111222333456333" || YYTaxDevice.skpxx.nsrsbh == "111222333456888" || YYTaxDevice.skpxx.nsrsbh == "11010120181030003" || YYTaxDevice.skpxx.nsrsbh == "11010120180425001";
				if (!flag)
				{
					FPUpload.CreateInstance(YYTaxDevice.skpxx, YYTaxDevice._password, YYTaxDevice._certPassword).DoUpload();
				}
			}
			finally
			{
				YYTaxDevice._timer.Enabled = true;
			}
		}
		/// <summary>
		/// Compares the code exactly, so upper and lower case matter.
		/// </summary>
		private bool IsCertPasswordError(OperateEventArgs e)
		{
			return e.ErrCode == "0000000A";
		}
		private bool IsSkpklError(OperateEventArgs e)
		{
			return e.ErrCode == "00000006";
		}
		/// <summary>
		/// Returns true only for the certificate-password code or the device-password code. Null
		/// input and any other code return false.
		/// </summary>
		private bool OperateEventsAllowNotifyFilter(OperateEventArgs e)
		{
			bool result;
			if (e == null)
			{
				result = false;
			}
			else
			{
				if (this.IsCertPasswordError(e))
				{
					result = true;
				}
				else
				{
					if (this.IsSkpklError(e))
					{
						result = true;
					}
					else
					{
						result = false;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// The delegate is copied to a local first, so an unsubscription after the null check
		/// cannot make the call fail. The sender is this instance, not the device.
		/// </summary>
		private void Skpc_SkpcOperateFailed(object sender, OperateEventArgs e)
		{
			OperateEventHandler handler = this.OperateFailed;
			if (this.OperateEventsAllowNotifyFilter(e) && handler != null)
			{
				handler(this, e);
			}
		}
		/// <summary>
		/// A blank seller tax number or name in the request is filled from the device, and a
		/// differing non-blank value throws. For example, a request xfsh of "A" on a device whose
		/// taxpayer number is "B" is rejected, while "" becomes "B".
		/// </summary>
		private void setFpBySkpxx(Fpxx fpxx)
		{
			fpxx.skpbh = YYTaxDevice.skpxx.skpbh;
			if (!string.IsNullOrWhiteSpace(fpxx.xfsh) && fpxx.xfsh != YYTaxDevice.skpxx.nsrsbh)
			{
				throw new Exception(string.Format("销方税号不一致，开票请求的销方税号为{0}，当前税盘的销方税号为{1}", fpxx.xfsh, YYTaxDevice.skpxx.nsrsbh));
			}
			fpxx.xfsh = YYTaxDevice.skpxx.nsrsbh;
			if (!string.IsNullOrWhiteSpace(fpxx.xfmc) && fpxx.xfmc != YYTaxDevice.skpxx.nsrmc)
			{
				throw new Exception(string.Format("销方名称不一致，开票请求的销方名称为{0}，当前税盘的销方名称为{1}", fpxx.xfmc, YYTaxDevice.skpxx.nsrmc));
			}
			fpxx.xfmc = YYTaxDevice.skpxx.nsrmc;
			fpxx.kpjh = YYTaxDevice.skpxx.kpjh;
			fpxx.swjgdm = YYTaxDevice.skpxx.swjgdm;
			fpxx.swjgmc = YYTaxDevice.skpxx.swjgmc;
		}
		/// <summary>
		/// Parses the XML by type, then adds credentials, seller data and the issuer. It rejects a
		/// document number already recorded, issues on the device, and re-reads the result. Finally
		/// it records the document number and the invoice rows in SQLite.
		/// </summary>
		private Fpxx invoice(FPLX fplx, ZYFP_LX zyfplx, string xml)
		{
			Fpxx fpxx = null;
			try
			{
				// Electronic types and paper types use different parsers, both given the device's
				// taxpayer number. The vehicle and ESC parsers take only the XML.
				if (fplx == FPLX.DZFP || fplx == FPLX.JSFP || fplx == FPLX.DZZY)
				{
					fpxx = Fpxx.ParseDZDjFile(fplx, xml, zyfplx, YYTaxDevice.skpxx.nsrsbh);
				}
				else
				{
					if (fplx == FPLX.PTFP || fplx == FPLX.ZYFP)
					{
						fpxx = Fpxx.ParseDjFile(fplx, xml, zyfplx, YYTaxDevice.skpxx.nsrsbh);
					}
					else
					{
						if (fplx == FPLX.JDCFP)
						{
							fpxx = Fpxx.ParseJdcDjFile(xml);
							// Only non-red vehicle invoices are checked against FPUpload.CheckCjh.
							// Elements 0 and 1 of the result fill a blank certificate number or
							// engine number, or must equal the value entered. Element 3 is always
							// copied into jmmx.
							if (!fpxx.isRed)
							{
								string[] array = FPUpload.CreateInstance(YYTaxDevice.skpxx, YYTaxDevice._password, YYTaxDevice._certPassword).CheckCjh(fpxx.clsbdh);
								if (string.IsNullOrEmpty(fpxx.hgzh))
								{
									fpxx.hgzh = array[0];
								}
								else
								{
									if (fpxx.hgzh != array[0])
									{
										throw new Exception(string.Format("输入的合格证号与税局查验到的不一致，输入的合格证号：{0}，税局查验的合格证号：{1}", fpxx.hgzh, array[0]));
									}
								}
								if (string.IsNullOrEmpty(fpxx.fdjhm))
								{
									fpxx.fdjhm = array[1];
								}
								else
								{
									if (fpxx.fdjhm != array[1])
									{
										throw new Exception(string.Format("输入的发动机号与税局查验到的不一致，输入的发动机号：{0}，税局查验的发动机号：{1}", fpxx.fdjhm, array[1]));
									}
								}
								fpxx.jmmx = array[3];
							}
						}
						else
						{
							if (fplx == FPLX.ESC)
							{
								fpxx = Fpxx.ParseESCDjFile(xml);
							}
							else
							{
								throw new Exception("不支持此发票类型：" + fplx.ToString());
							}
						}
					}
				}
				// A parser that returns null is turned into an exception here, so the later steps
				// can assume fpxx is set.
				if (fpxx == null)
				{
					throw new Exception("解析发票XML失败");
				}
				fpxx.skpkl = YYTaxDevice._password;
				fpxx.certPassword = YYTaxDevice._certPassword;
				this.setFpBySkpxx(fpxx);
				// With no issuer given, the current operator stored for this taxpayer is used.
				if (string.IsNullOrEmpty(fpxx.kpr))
				{
					fpxx.kpr = Sqlite3.GetCurrentCzy(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice._directory);
				}
				// The check runs before the device is contacted, so a document number already
				// recorded never reaches the device a second time.
				if (Sqlite3.CheckDjbh(fpxx.xfsh, YYTaxDevice._directory, fpxx.xsdjbh))
				{
					throw new Exception(string.Format("已开过单据号为{0}的发票，不能重复开票！", fpxx.xsdjbh));
				}
				if (fplx == FPLX.JDCFP)
				{
					FPKJ.OperateJdc(fpxx);
				}
				else
				{
					if (fplx == FPLX.ESC)
					{
						FPKJ.OperateEsc(fpxx);
					}
					else
					{
						FPKJ.Operate(fpxx);
					}
				}
				// From here on the device has already issued the invoice. Any failure is rethrown
				// as DataBaseException carrying the filled fpxx, which separates it from failures
				// that happen before issuing.
				try
				{
					// The FPCX calls below re-read the issued invoice into fpxx, so the SQL built
					// afterwards reflects the device's data.
					FPGX.Operate(fpxx);
					List<string> list = null;
					if (fplx == FPLX.DZFP || fplx == FPLX.JSFP || fplx == FPLX.DZZY)
					{
						FPCX.Operate(fpxx);
						list = fpxx.GetSaveDZSql(false);
					}
					else
					{
						if (fplx == FPLX.PTFP || fplx == FPLX.ZYFP)
						{
							FPCX.Operate(fpxx);
							list = fpxx.GetSavePTSql(false);
						}
						else
						{
							if (fplx == FPLX.JDCFP)
							{
								FPCX.OperateJdc(fpxx);
								list = fpxx.GetSaveJDCSql();
							}
							else
							{
								if (fplx == FPLX.ESC)
								{
									FPCX.OperateEsc(fpxx);
									list = fpxx.GetSaveESCSql();
								}
								else
								{
									throw new Exception("不支持此发票类型：" + fplx.ToString());
								}
							}
						}
					}
					// The order is: document number into the "system" store, then the invoice rows
					// into the store for this device number, then the document-number update. The
					// update runs only after the rows are written.
					Sqlite3.ExecuteTransaction(fpxx.xfsh, "system", YYTaxDevice._directory, fpxx.GetSaveDjbhSql());
					try
					{
						Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, list);
					}
					catch (Exception inner)
					{
						// For electronic and paper types a failed insert is retried with the SQL
						// built from GetSave*Sql(true). Vehicle and ESC failures rethrow the
						// original exception.
						if (fplx == FPLX.DZFP || fplx == FPLX.JSFP || fplx == FPLX.DZZY)
						{
							list = fpxx.GetSaveDZSql(true);
						}
						else
						{
							if (fplx == FPLX.PTFP || fplx == FPLX.ZYFP)
							{
								list = fpxx.GetSavePTSql(true);
							}
							else
							{
								throw inner;
							}
						}
						Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, list);
					}
					Sqlite3.ExecuteTransaction(fpxx.xfsh, "system", YYTaxDevice._directory, fpxx.GetUpdateDjbhSql());
				}
				catch (Exception ex)
				{
					throw new DataBaseException(ex.Message, fpxx);
				}
			}
			catch (Exception ex)
			{
				ExceptionFilter.CreateInstance().Filter(ex);
			}
			// If an exception reached Filter and Filter returned, fpxx may be null or only partly
			// filled.
			return fpxx;
		}
		/// <summary>
		/// Builds a minimal Fpxx from the code and number and queries the device to load its state.
		/// Blocked cases are refused, the invoice is voided on the device when its state allows,
		/// and then the void rows are saved. True is returned whenever Filter does not throw.
		/// </summary>
		private bool waste(FPLX fplx, string fpdm, string fphm)
		{
			try
			{
				Fpxx fpxx = new Fpxx();
				fpxx.fplx = fplx;
				fpxx.fpdm = fpdm;
				fpxx.fphm = fphm;
				fpxx.skpkl = YYTaxDevice._password;
				fpxx.isWaste = true;
				this.setFpBySkpxx(fpxx);
				if (fplx == FPLX.JDCFP)
				{
					FPCX.OperateJdc(fpxx);
				}
				else
				{
					if (fplx == FPLX.ESC)
					{
						FPCX.OperateEsc(fpxx);
					}
					else
					{
						FPCX.Operate(fpxx);
					}
				}
				// ykfsje is parsed as a double, and any positive amount blocks voiding. A
				// non-numeric value throws FormatException, which goes to Filter.
				if (!string.IsNullOrEmpty(fpxx.ykfsje) && double.Parse(fpxx.ykfsje) > 0.0)
				{
					throw new Exception("此发票已被红冲，不能作废");
				}
				// Two ZYFP cases, identified by tspzbz and fpzt, are refused as the thrown
				// messages state.
				if (fpxx.fplx == FPLX.ZYFP && fpxx.tspzbz == "12" && fpxx.fpzt == "0")
				{
					throw new Exception("机动车专用发票蓝票不能作废");
				}
				if (fpxx.fplx == FPLX.ZYFP && fpxx.tspzbz == "08")
				{
					throw new Exception("成品油专用发票不能作废");
				}
				// The device void runs only when fpzt is "0" or "1". In any other state the void
				// rows are still saved from the queried data. After voiding, the invoice is
				// re-read so the saved rows show its new state.
				if (fpxx.fpzt == "0" || fpxx.fpzt == "1")
				{
					fpxx.zfr = Sqlite3.GetCurrentCzy(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice._directory);
					FPZF.Operate(fpxx);
					if (fplx == FPLX.JDCFP)
					{
						FPCX.OperateJdc(fpxx);
					}
					else
					{
						if (fplx == FPLX.ESC)
						{
							FPCX.OperateEsc(fpxx);
						}
						else
						{
							FPCX.Operate(fpxx);
						}
					}
				}
				try
				{
					List<string> list;
					if (fplx == FPLX.JDCFP)
					{
						list = fpxx.GetSaveJDCZFSql();
					}
					else
					{
						if (fplx == FPLX.ESC)
						{
							list = fpxx.GetSaveESCZFSql();
						}
						else
						{
							list = fpxx.GetSavePTZFSql();
						}
					}
					Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, list);
				}
				catch (Exception ex)
				{
					throw new DataBaseException(ex.Message, fpxx);
				}
			}
			catch (Exception ex)
			{
				ExceptionFilter.CreateInstance().Filter(ex);
			}
			return true;
		}
		/// <summary>
		/// Fetches the invoice XML from the device, sets the printer and margins for the type, then
		/// builds a print model and sends it to the invoice printer or to the list printer.
		/// </summary>
		private void printFp(string fpdm, string fphm, FPLX fplx, bool isQd = false)
		{
			try
			{
				string text = Fpxx.FPLXToString(fplx);
				// The query condition is the code followed by the number twice. For example, code
				// 1100 and number 0001 give 110000010001.
				string xml = Skpc.OperateFPCX(string.Format("<?xml version=\"1.0\" encoding=\"gbk\"?><business comment=\"发票查询\" id=\"FPCX\"><body yylxdm=\"1\"><input><nsrsbh>{0}</nsrsbh><skpbh>{1}</skpbh><skpkl>{2}</skpkl><fplxdm>{3}</fplxdm><cxfs>0</cxfs><cxtj>{4}</cxtj><cxlx>0</cxlx></input></body><verify>3030F61F3D36C93E45B425FC0243371100788285FE45B425FC275F0B315EB53E</verify></business>", new object[]
				{
					YYTaxDevice.skpxx.nsrsbh,
					YYTaxDevice.skpxx.skpbh,
					YYTaxDevice._password,
					text,
					fpdm + fphm + fphm
				}), text);
				// Margins are stored in tenths and divided by 10, so a stored 25 gives 2.5f. A key
				// missing from _printArgs, such as printerNameJDC when CreateInstance never
				// received it, throws KeyNotFoundException, which goes to Filter.
				switch (fplx)
				{
				case FPLX.PTFP:
					YYPrint.PrintConfig.PrinterName = ((isQd ? Convert.ToString(YYTaxDevice._printArgs["printerNamePTQD"]) : Convert.ToString(YYTaxDevice._printArgs["printerNamePT"])));
					YYPrint.PrintConfig.Left = (isQd ? ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginPTQD"]) / 10f) : ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginPT"]) / 10f));
					YYPrint.PrintConfig.Top = (isQd ? ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginPTQD"]) / 10f) : ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginPT"]) / 10f));
					break;
				case FPLX.ZYFP:
					YYPrint.PrintConfig.PrinterName = ((isQd ? Convert.ToString(YYTaxDevice._printArgs["printerNameZPQD"]) : Convert.ToString(YYTaxDevice._printArgs["printerNameZP"])));
					YYPrint.PrintConfig.Left = (isQd ? ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginZPQD"]) / 10f) : ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginZP"]) / 10f));
					YYPrint.PrintConfig.Top = (isQd ? ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginZPQD"]) / 10f) : ((float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginZP"]) / 10f));
					break;
				case FPLX.JSFP:
					// The JS margins are always 0, because CreateInstance stores 0 for both
					// without reading args.
					YYPrint.PrintConfig.PrinterName = Convert.ToString(YYTaxDevice._printArgs["printerNameJS"]);
					YYPrint.PrintConfig.Left = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginJS"]) / 10f;
					YYPrint.PrintConfig.Top = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginJS"]) / 10f;
					break;
				case FPLX.JDCFP:
					YYPrint.PrintConfig.PrinterName = Convert.ToString(YYTaxDevice._printArgs["printerNameJDC"]);
					YYPrint.PrintConfig.Left = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginJDC"]) / 10f;
					YYPrint.PrintConfig.Top = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginJDC"]) / 10f;
					break;
				case FPLX.ESC:
					YYPrint.PrintConfig.PrinterName = Convert.ToString(YYTaxDevice._printArgs["printerNameESC"]);
					YYPrint.PrintConfig.Left = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerLeftMarginESC"]) / 10f;
					YYPrint.PrintConfig.Top = (float)Convert.ToDouble(YYTaxDevice._printArgs["printerTopMarginESC"]) / 10f;
					break;
				default:
					throw new Exception("不支持此发票类型：" + fplx.ToString());
				}
				// The vehicle and ESC models also take the device number. List printing applies
				// only to PTFP and ZYFP, because only those cases read isQd.
				if (fplx == FPLX.JDCFP)
				{
					YYPrint.Fpxx fpxx = YYPrint.Fpxx.CreateJdcFpxx(xml, YYTaxDevice.skpxx.skpbh, YYPrint.SBLX.税控盘);
					YYPrint.FPPrint.PrintFp(fpxx);
				}
				else
				{
					if (fplx == FPLX.ESC)
					{
						YYPrint.Fpxx fpxx2 = YYPrint.Fpxx.CreateEscFpxx(xml, YYTaxDevice.skpxx.skpbh, YYPrint.SBLX.税控盘);
						YYPrint.FPPrint.PrintFp(fpxx2);
					}
					else
					{
						if (isQd)
						{
							YYPrint.Fpxx fpxx3 = YYPrint.Fpxx.CreateFpxx(xml, YYPrint.SBLX.税控盘);
							YYPrint.QDPrint.PrintFp(fpxx3);
						}
						else
						{
							YYPrint.Fpxx fpxx4 = YYPrint.Fpxx.CreateFpxx(xml, YYPrint.SBLX.税控盘);
							YYPrint.FPPrint.PrintFp(fpxx4);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionFilter.CreateInstance().Filter(ex);
			}
		}
		/// <summary>
		/// Reads the current code and number for the type from GPXXCX. If either is empty, the
		/// stock is treated as used up. If Filter returns after an error, the caller gets
		/// default(InvCodeNum) with null fields.
		/// </summary>
		private InvCodeNum getCurFpInfo(FPLX fplx)
		{
			InvCodeNum result = default(InvCodeNum);
			try
			{
				GPXXCX gPXXCX = GPXXCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(fplx));
				if (string.IsNullOrEmpty(gPXXCX.dqfpdm) || string.IsNullOrEmpty(gPXXCX.dqfphm))
				{
					throw new Exception("发票已用完");
				}
				result.InvTypeCode = gPXXCX.dqfpdm;
				result.InvNum = gPXXCX.dqfphm;
			}
			catch (Exception ex)
			{
				ExceptionFilter.CreateInstance().Filter(ex);
			}
			return result;
		}
		private YYTaxDevice()
		{
		}
		public static object CertLock
		{
			get
			{
				return YYTaxDevice.certlock;
			}
		}
		/// <summary>
		/// Reads the taxpayer number with the given password. With no data, acceptance depends only
		/// on Util.checkTaxCode. With data, a decrypted comma list containing the number is tried
		/// first, then a decrypted JSON TCLicense. On success SKPXXCX._nsrsbh is set, and any
		/// exception returns false. Each branch appends a line to sq.txt, resolved against the
		/// process's current directory.
		/// </summary>
		public static bool Init(string data, string password)
		{
			bool result;
			try
			{
				string nsrsbh = SKPXXCX.GetNsrsbh(password);
				if (string.IsNullOrEmpty(data))
				{
					if (Util.checkTaxCode(nsrsbh))
					{
						File.AppendAllText("sq.txt", string.Format("{0}----nsrsbh1:{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), nsrsbh));
						SKPXXCX._nsrsbh = nsrsbh;
						result = true;
					}
					else
					{
						File.AppendAllText("sq.txt", string.Format("{0}----cf1\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss")));
						result = false;
					}
				}
				else
				{
					try
					{
						// Errors from this decryption and list check are swallowed, so a failure
						// here falls through to the JSON license path below.
						string text = CryptoUtils.Decrypt_botao(data);
						if (!string.IsNullOrEmpty(text))
						{
							File.AppendAllText("sq.txt", string.Format("{0}----Data:{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), text));
							string[] array = text.Split(new char[]
							{
								','
							});
							// Matching is exact with no trimming. "A,B,C" accepts "B", but "A, B"
							// does not, because the second element is " B".
							for (int i = 0; i < array.Length; i++)
							{
								string code = array[i];
								if (code == nsrsbh)
								{
									SKPXXCX._nsrsbh = nsrsbh;
									result = true;
									return result;
								}
							}
						}
					}
					catch
					{
					}
					// Reached when the list path fails, yields an empty string, or contains no
					// match.
					string text2 = CryptoUtils.Decrypt(data);
					TCLicense tCLicense = Newtonsoft.Json.JsonConvert.DeserializeObject<TCLicense>(text2);
					// Either condition accepts. The license must name this exact taxpayer number,
					// and valid must be "true" in any letter case.
					if (Util.checkTaxCode(nsrsbh) || (tCLicense.nsrsbh == nsrsbh && tCLicense.valid.ToLower() == "true"))
					{
						File.AppendAllText("sq.txt", string.Format("{0}----nsrsbh2:{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), nsrsbh));
						SKPXXCX._nsrsbh = nsrsbh;
						result = true;
					}
					else
					{
						File.AppendAllText("sq.txt", string.Format("{0}----cf2\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss")));
						result = false;
					}
				}
			}
			catch (Exception ex)
			{
				File.AppendAllText("sq.txt", string.Format("{0}----cf3\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss")));
				File.AppendAllText("sq.txt", string.Format("{0}----{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), ex.Message));
				result = false;
			}
			return result;
		}
		public static string GetSeed(string password)
		{
			// The seed is the taxpayer number, read with the password and RSA-encrypted.
			return CryptoUtils.RSAEncrypt(SKPXXCX.GetNsrsbh(password));
		}
		/// <summary>
		/// The arguments are copied on every call, including calls made after the instance exists.
		/// Later calls therefore replace the print settings, passwords and network settings, while
		/// skpxx and the ptlx/ptxh values keep their first-read values. A required key missing from
		/// args throws KeyNotFoundException, which goes to Filter.
		/// </summary>
		public static YYTaxDevice CreateInstance(Dictionary<string, object> args)
		{
			try
			{
				object obj;
				Monitor.Enter(obj = YYTaxDevice.arglock);
				try
				{
					YYTaxDevice._printArgs = new Dictionary<string, object>();
					YYTaxDevice._printArgs["printerNameZP"] = args["printerNameZP"];
					YYTaxDevice._printArgs["printerNamePT"] = args["printerNamePT"];
					YYTaxDevice._printArgs["printerNameJS"] = args["printerNameJS"];
					YYTaxDevice._printArgs["printerLeftMarginZP"] = args["printerLeftMarginZP"];
					YYTaxDevice._printArgs["printerLeftMarginPT"] = args["printerLeftMarginPT"];
					// The JS margins are forced to 0 regardless of args. The QD margins default to
					// 0 when absent, but the QD names and all JDC and ESC entries are copied only
					// when present.
					YYTaxDevice._printArgs["printerLeftMarginJS"] = 0;
					YYTaxDevice._printArgs["printerTopMarginZP"] = args["printerTopMarginZP"];
					YYTaxDevice._printArgs["printerTopMarginPT"] = args["printerTopMarginPT"];
					YYTaxDevice._printArgs["printerTopMarginJS"] = 0;
					if (args.ContainsKey("printerNamePTQD"))
					{
						YYTaxDevice._printArgs["printerNamePTQD"] = args["printerNamePTQD"];
					}
					if (args.ContainsKey("printerNameZPQD"))
					{
						YYTaxDevice._printArgs["printerNameZPQD"] = args["printerNameZPQD"];
					}
					if (args.ContainsKey("printerLeftMarginPTQD"))
					{
						YYTaxDevice._printArgs["printerLeftMarginPTQD"] = args["printerLeftMarginPTQD"];
					}
					else
					{
						YYTaxDevice._printArgs["printerLeftMarginPTQD"] = 0;
					}
					if (args.ContainsKey("printerTopMarginPTQD"))
					{
						YYTaxDevice._printArgs["printerTopMarginPTQD"] = args["printerTopMarginPTQD"];
					}
					else
					{
						YYTaxDevice._printArgs["printerTopMarginPTQD"] = 0;
					}
					if (args.ContainsKey("printerLeftMarginZPQD"))
					{
						YYTaxDevice._printArgs["printerLeftMarginZPQD"] = args["printerLeftMarginZPQD"];
					}
					else
					{
						YYTaxDevice._printArgs["printerLeftMarginZPQD"] = 0;
					}
					if (args.ContainsKey("printerTopMarginZPQD"))
					{
						YYTaxDevice._printArgs["printerTopMarginZPQD"] = args["printerTopMarginZPQD"];
					}
					else
					{
						YYTaxDevice._printArgs["printerTopMarginZPQD"] = 0;
					}
					if (args.ContainsKey("printerNameJDC"))
					{
						YYTaxDevice._printArgs["printerNameJDC"] = args["printerNameJDC"];
					}
					if (args.ContainsKey("printerLeftMarginJDC"))
					{
						YYTaxDevice._printArgs["printerLeftMarginJDC"] = args["printerLeftMarginJDC"];
					}
					if (args.ContainsKey("printerTopMarginJDC"))
					{
						YYTaxDevice._printArgs["printerTopMarginJDC"] = args["printerTopMarginJDC"];
					}
					if (args.ContainsKey("printerNameESC"))
					{
						YYTaxDevice._printArgs["printerNameESC"] = args["printerNameESC"];
					}
					if (args.ContainsKey("printerLeftMarginESC"))
					{
						YYTaxDevice._printArgs["printerLeftMarginESC"] = args["printerLeftMarginESC"];
					}
					if (args.ContainsKey("printerTopMarginESC"))
					{
						YYTaxDevice._printArgs["printerTopMarginESC"] = args["printerTopMarginESC"];
					}
					YYTaxDevice._directory = Convert.ToString(args["directory"]);
					// The existence check runs before the trailing backslash is added.
					// Path.Combine handles either form.
					YYTaxDevice._isNew = File.Exists(Path.Combine(YYTaxDevice._directory, "newskkp.exe"));
					if (!YYTaxDevice._directory.EndsWith("\\"))
					{
						YYTaxDevice._directory += "\\";
					}
					YYTaxDevice._czy = Convert.ToString(args["czy"]);
					YYTaxDevice._certPassword = Convert.ToString(args["certPassword"]);
					YYTaxDevice._password = Convert.ToString(args["password"]);
					NisecSslNet.IP_Address = Convert.ToString(args["ipAddress"]);
					// The cast unboxes, so the value must be a boxed int. A long or a string
					// throws InvalidCastException.
					NisecSslNet.Port = (int)args["port"];
					NisecSslNet.Service_Path = Convert.ToString(args["servicePath"]);
				}
				finally
				{
					Monitor.Exit(obj);
				}
				object obj2;
				Monitor.Enter(obj2 = YYTaxDevice.padlock);
				try
				{
					// Only the first successful pass initializes. If anything below throws,
					// _instance stays null and the next call tries again.
					if (YYTaxDevice._instance == null)
					{
						try
						{
							// The length is read three times, 100 ms apart, and all three must
							// agree. It is stored as four hex digits followed by twelve zeros, so
							// 256 gives "0100000000000000".
							int fpqmLength = Sign.GetFpqmLength(YYTaxDevice._certPassword);
							System.Threading.Thread.Sleep(100);
							int fpqmLength2 = Sign.GetFpqmLength(YYTaxDevice._certPassword);
							System.Threading.Thread.Sleep(100);
							int fpqmLength3 = Sign.GetFpqmLength(YYTaxDevice._certPassword);
							if (fpqmLength == fpqmLength2 && fpqmLength == fpqmLength3)
							{
								Fpxx._qmcs = fpqmLength.ToString("x4") + "000000000000";
							}
							else
							{
								throw new Exception("长度不一致");
							}
						}
						catch (Exception ex)
						{
							throw new Exception("初始化签名长度失败，错误信息：" + ex.Message);
						}
						// The timer is created stopped, so uploads start only after StartUpload
						// enables it.
						YYTaxDevice._timer = new System.Timers.Timer(YYTaxDevice._interval);
						YYTaxDevice._timer.Elapsed += new System.Timers.ElapsedEventHandler(YYTaxDevice._timer_Elapsed);
						YYTaxDevice._timer.AutoReset = true;
						YYTaxDevice._timer.Enabled = false;
						// Device information is read first because every JKSJCX call needs its
						// taxpayer number and device number. One call is made per invoice type to
						// fill the matching ptlx and ptxh fields.
						YYTaxDevice.skpxx = SKPXXCX.Operate(YYTaxDevice._password, true);
						JKSJCX jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.PTFP), true);
						YYTaxDevice.ptlx_pt = jKSJCX.ptlx;
						YYTaxDevice.ptxh_pt = jKSJCX.ptxh;
						jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.ZYFP), true);
						YYTaxDevice.ptlx_zy = jKSJCX.ptlx;
						YYTaxDevice.ptxh_zy = jKSJCX.ptxh;
						jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.DZFP), true);
						YYTaxDevice.ptlx_dz = jKSJCX.ptlx;
						YYTaxDevice.ptxh_dz = jKSJCX.ptxh;
						jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.DZZY), true);
						YYTaxDevice.ptlx_dzzy = jKSJCX.ptlx;
						YYTaxDevice.ptxh_dzzy = jKSJCX.ptxh;
						jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.JSFP), true);
						YYTaxDevice.ptlx_js = jKSJCX.ptlx;
						YYTaxDevice.ptxh_js = jKSJCX.ptxh;
						jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(FPLX.JDCFP), true);
						YYTaxDevice.ptlx_jdc = jKSJCX.ptlx;
						YYTaxDevice.ptxh_jdc = jKSJCX.ptxh;
						// The instance is assigned only after all device reads succeed. Its
						// handler is attached to the static Skpc event once, because this block
						// runs only while _instance is null.
						YYTaxDevice._instance = new YYTaxDevice();
						Skpc.SkpcOperateFailed += new OperateEventHandler(YYTaxDevice._instance.Skpc_SkpcOperateFailed);
					}
				}
				finally
				{
					Monitor.Exit(obj2);
				}
			}
			catch (Exception ex2)
			{
				ExceptionFilter.CreateInstance().Filter(ex2);
			}
			// Returns null if the first initialization failed and Filter returned instead of
			// throwing.
			return YYTaxDevice._instance;
		}
		/// <summary>
		/// Each Invoice* method holds skplock for the whole issue-and-record sequence and differs
		/// only in the FPLX and ZYFP_LX it passes.
		/// </summary>
		public Fpxx InvoiceDZ(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.DZFP, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceDZZY(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.DZZY, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoicePT(string xml, bool bPrint = false)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.PTFP, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceZY(string xml, bool bPrint = false)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.ZYFP, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceJS(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.JSFP, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// The CPY variants pass ZYFP_LX.CPY, which reaches only the electronic and paper parsers
		/// inside invoice.
		/// </summary>
		public Fpxx InvoiceCPY_DZ(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.DZFP, ZYFP_LX.CPY, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceCPY_PT(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.PTFP, ZYFP_LX.CPY, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceCPY_ZY(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.ZYFP, ZYFP_LX.CPY, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceCPY_JS(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.JSFP, ZYFP_LX.CPY, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceJDC(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.JDCFP, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public Fpxx InvoiceESC(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				result = this.invoice(FPLX.ESC, ZYFP_LX.ZYFP, xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Each print method holds skplock around the device query and the print job.
		/// </summary>
		public void PrintPTFP(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.PTFP, false);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public void PrintZYFP(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.ZYFP, false);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public void PrintJSFP(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.JSFP, false);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public void PrintJDCFP(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.JDCFP, false);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public void PrintESCFP(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.ESC, false);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		/// <summary>
		/// The CPY print methods forward to the plain ones, which take skplock themselves.
		/// </summary>
		public void PrintCPY_PTFP(string fpdm, string fphm)
		{
			this.PrintPTFP(fpdm, fphm);
		}
		public void PrintCPY_ZYFP(string fpdm, string fphm)
		{
			this.PrintZYFP(fpdm, fphm);
		}
		public void PrintCPY_JSFP(string fpdm, string fphm)
		{
			this.PrintJSFP(fpdm, fphm);
		}
		/// <summary>
		/// The QD methods pass isQd as true, so printFp uses the QD printer keys and QDPrint.
		/// </summary>
		public void PrintPTQD(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.PTFP, true);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public void PrintZYQD(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				this.printFp(fpdm, fphm, FPLX.ZYFP, true);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		/// <summary>
		/// Each waste method holds skplock and returns the helper's result, which is true unless
		/// Filter throws.
		/// </summary>
		public bool WastePT(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = this.waste(FPLX.PTFP, fpdm, fphm);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public bool WasteZY(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = this.waste(FPLX.ZYFP, fpdm, fphm);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public bool WasteJS(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = this.waste(FPLX.JSFP, fpdm, fphm);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public bool WasteJDC(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = this.waste(FPLX.JDCFP, fpdm, fphm);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public bool WasteESC(string fpdm, string fphm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = this.waste(FPLX.ESC, fpdm, fphm);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Splits the device's type-code string into three-character codes. For example,
		/// "004007026" gives "004", "007" and "026". For each code it reads the volumes and the
		/// monitoring data, and adds one item per volume. If a later code fails, items already
		/// added are still returned when Filter does not throw.
		/// </summary>
		public List<InvVolumeApp> GetFpStock()
		{
			List<InvVolumeApp> result;
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				List<InvVolumeApp> list = new List<InvVolumeApp>();
				try
				{
					IEnumerable<string> enumerable = Util.SplitByLength(YYTaxDevice.skpxx.fplxdm, 3);
					foreach (string current in enumerable)
					{
						GPXXCX gPXXCX = GPXXCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, current);
						JKSJCX jKSJCX = JKSJCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, current, true);
						foreach (Dictionary<string, string> current2 in gPXXCX.fpdxx)
						{
							InvVolumeApp item = new InvVolumeApp();
							item.fplxdm = current;
							item.fpdm = current2["fpdm"];
							item.qshm = current2["qshm"];
							item.zzhm = current2["zzhm"];
							item.fpfs = current2["fpfs"];
							item.syfs = current2["syfs"];
							item.lgrq = current2["lgrq"];
							item.lgry = current2["lgry"];
							// dzkpxe comes from that type's monitoring data and is the same for
							// every volume of the type.
							item.dzkpxe = jKSJCX.dzkpxe;
							list.Add(item);
						}
					}
				}
				catch (Exception ex)
				{
					ExceptionFilter.CreateInstance().Filter(ex);
				}
				result = list;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Each GetCurFpInfo* method holds skplock and forwards one FPLX to getCurFpInfo.
		/// </summary>
		public InvCodeNum GetCurFpInfoDZ()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.DZFP);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoDZZY()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.DZZY);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoPT()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.PTFP);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoZY()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.ZYFP);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoJS()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.JSFP);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoJDC()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.JDCFP);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public InvCodeNum GetCurFpInfoESC()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvCodeNum result;
			try
			{
				result = this.getCurFpInfo(FPLX.ESC);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Static and independent of the instance. It reads device information with a fixed
		/// password and the install directory from the registry. It returns null when the registry
		/// value is empty or anything throws.
		/// </summary>
		public static List<string> GetCzy()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			List<string> result;
			try
			{
				SKPXXCX sKPXXCX = SKPXXCX.Operate("88888888", true);
				string text = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\skfpkprj\\skfpkprj", "installdir", "");
				if (string.IsNullOrEmpty(text))
				{
					result = null;
				}
				else
				{
					if (!text.EndsWith("\\"))
					{
						text += "\\";
					}
					result = Sqlite3.GetCzy(sKPXXCX.nsrsbh, text);
				}
			}
			catch
			{
				result = null;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Returns true when the document number is already recorded for the device's taxpayer. On
		/// an exception, Filter runs and false is returned if it does not throw.
		/// </summary>
		public bool CheckDjbh(string djbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			bool result;
			try
			{
				result = Sqlite3.CheckDjbh(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice._directory, djbh);
			}
			catch (Exception ex)
			{
				ExceptionFilter.CreateInstance().Filter(ex);
				result = false;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Monitor is reentrant, so the nested CheckDjbh call can take skplock again on the same
		/// thread. The code and number are read from SQLite through ref arguments, then the invoice
		/// is queried from the device.
		/// </summary>
		public Fpxx GetFpByDjbh(string djbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				Fpxx fpxx = new Fpxx();
				try
				{
					if (!this.CheckDjbh(djbh))
					{
						throw new Exception(string.Format("不存在单据编号为{0}的发票", djbh));
					}
					fpxx.xfsh = YYTaxDevice.skpxx.nsrsbh;
					fpxx.xsdjbh = djbh;
					string fplxdm = null;
					Sqlite3.GetFpxxByDjbh(fpxx.xfsh, fpxx.xsdjbh, YYTaxDevice._directory, ref fplxdm, ref fpxx.fpdm, ref fpxx.fphm);
					fpxx = FPCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, fplxdm, fpxx.fpdm, fpxx.fphm);
				}
				catch (Exception ex)
				{
					// If Filter returns, the caller gets the Fpxx built above, which may be empty
					// or hold only the fields set before the failure.
					ExceptionFilter.CreateInstance().Filter(ex);
				}
				result = fpxx;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Same steps as GetFpByDjbh, but the device query is the vehicle-invoice variant.
		/// </summary>
		public Fpxx GetJdcFpByDjbh(string djbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				Fpxx fpxx = new Fpxx();
				try
				{
					if (!this.CheckDjbh(djbh))
					{
						throw new Exception(string.Format("不存在单据编号为{0}的发票", djbh));
					}
					fpxx.xfsh = YYTaxDevice.skpxx.nsrsbh;
					fpxx.xsdjbh = djbh;
					string fplxdm = null;
					Sqlite3.GetFpxxByDjbh(fpxx.xfsh, fpxx.xsdjbh, YYTaxDevice._directory, ref fplxdm, ref fpxx.fpdm, ref fpxx.fphm);
					fpxx = FPCX.OperateJdc(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, fpxx.fpdm, fpxx.fphm);
				}
				catch (Exception ex)
				{
					ExceptionFilter.CreateInstance().Filter(ex);
				}
				result = fpxx;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Same steps as GetFpByDjbh, but the device query is the ESC variant.
		/// </summary>
		public Fpxx GetEscFpByDjbh(string djbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				Fpxx fpxx = new Fpxx();
				try
				{
					if (!this.CheckDjbh(djbh))
					{
						throw new Exception(string.Format("不存在单据编号为{0}的发票", djbh));
					}
					fpxx.xfsh = YYTaxDevice.skpxx.nsrsbh;
					fpxx.xsdjbh = djbh;
					string fplxdm = null;
					Sqlite3.GetFpxxByDjbh(fpxx.xfsh, fpxx.xsdjbh, YYTaxDevice._directory, ref fplxdm, ref fpxx.fpdm, ref fpxx.fphm);
					fpxx = FPCX.OperateEsc(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, fpxx.fpdm, fpxx.fphm);
				}
				catch (Exception ex)
				{
					ExceptionFilter.CreateInstance().Filter(ex);
				}
				result = fpxx;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public static void RegisterDevice(string skpkl)
		{
		}
		/// <summary>
		/// Does nothing until CreateInstance has created the timer.
		/// </summary>
		public void StartUpload()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				if (YYTaxDevice._timer != null)
				{
					YYTaxDevice._timer.Enabled = true;
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		/// <summary>
		/// Does nothing until CreateInstance has created the timer.
		/// </summary>
		public void StopUpload()
		{
			if (YYTaxDevice._timer != null)
			{
				YYTaxDevice._timer.Enabled = false;
			}
		}
		/// <summary>
		/// Any exception from the certificate check returns Error_CertPassword. Otherwise it
		/// returns success, with message set by the check.
		/// </summary>
		public static CheckPasswordResult CheckCertPassword(string correctSkpkl, string certPassword, out string message)
		{
			message = string.Empty;
			try
			{
				EVNOLIO.Sign.CheckCertPassword(certPassword, out message);
			}
			catch
			{
				return CheckPasswordResult.Error_CertPassword;
			}
			return CheckPasswordResult.Error_Success;
		}
		/// <summary>
		/// Reads device information with the given password. An empty type-code list counts as
		/// Error_Unknown.
		/// </summary>
		public static CheckPasswordResult CheckSkpkl(string skpkl, out string message)
		{
			message = string.Empty;
			try
			{
				SKPXXCX sKPXXCX = SKPXXCX.Operate(skpkl, false);
				if (string.IsNullOrEmpty(sKPXXCX.fplxdm))
				{
					return CheckPasswordResult.Error_Unknown;
				}
			}
			catch (Exception ex)
			{
				// Codes starting with "09d1c" (compared in lower case) report the device's own
				// message. "02000005" and "00000006" map to fixed password messages, and anything
				// else, including an exception without a device code, returns Error_Unknown.
				string text = Convert.ToString(ex.Data["BusinessCode"]);
				if (text.ToLower().StartsWith("09d1c"))
				{
					message = ex.Data["BusinessMsg"].ToString();
					return CheckPasswordResult.Error_Skpkl;
				}
				if (text != null)
				{
					if (!(text == "02000005"))
					{
						if (text == "00000006")
						{
							message = "税控盘密码错误";
							return CheckPasswordResult.Error_Skpkl;
						}
					}
					else
					{
						message = "税控盘密码长度错误";
						return CheckPasswordResult.Error_Skpkl;
					}
				}
				return CheckPasswordResult.Error_Unknown;
			}
			return CheckPasswordResult.Error_Success;
		}
		/// <summary>
		/// The upload, download and cancel methods build an FPUpload from the cached device
		/// information and both passwords, and run under skplock.
		/// </summary>
		public string UploadXXB(string xml)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			string result;
			try
			{
				result = FPUpload.CreateInstance(YYTaxDevice.skpxx, YYTaxDevice._password, YYTaxDevice._certPassword).UploadXXB(xml);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public string DownloadXXB(string beginDate, string endDate, string xxbbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			string result;
			try
			{
				result = FPUpload.CreateInstance(YYTaxDevice.skpxx, YYTaxDevice._password, YYTaxDevice._certPassword).DownloadXXB(beginDate, endDate, xxbbh);
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		public void CancelXXB(string xxbbh)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				FPUpload.CreateInstance(YYTaxDevice.skpxx, YYTaxDevice._password, YYTaxDevice._certPassword).CancelXXB(xxbbh);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		/// <summary>
		/// Sums fpzs across every type code in the device's list, using the fixed arguments "0" and
		/// "3" for each FPSC call.
		/// </summary>
		public int GetOfflineFpNum()
		{
			int num = 0;
			IEnumerable<string> enumerable = Util.SplitByLength(YYTaxDevice.skpxx.fplxdm, 3);
			foreach (string current in enumerable)
			{
				FPSC fPSC = FPSC.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, current, "0", "3", YYTaxDevice._certPassword);
				num += fPSC.fpzs;
			}
			return num;
		}
		/// <summary>
		/// Unlike most query methods, this one does not use ExceptionFilter, so device errors reach
		/// the caller directly.
		/// </summary>
		public Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Fpxx result;
			try
			{
				if (fplx == FPLX.JDCFP)
				{
					result = FPCX.OperateJdc(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, fpdm, fphm);
				}
				else
				{
					if (fplx == FPLX.ESC)
					{
						result = FPCX.OperateEsc(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, fpdm, fphm);
					}
					else
					{
						result = FPCX.Operate(YYTaxDevice.skpxx.nsrsbh, YYTaxDevice.skpxx.skpbh, YYTaxDevice._password, Fpxx.FPLXToString(fplx), fpdm, fphm);
					}
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Follows the same write order as invoice: document number, then invoice rows with a retry
		/// for paper and DZFP/JSFP, then the document-number update, then GetSaveFpsczt. Exceptions
		/// propagate to the caller.
		/// </summary>
		public void SaveFpxx(Fpxx fpxx)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			try
			{
				Sqlite3.ExecuteTransaction(fpxx.xfsh, "system", YYTaxDevice._directory, fpxx.GetSaveDjbhSql());
				if (fpxx.fplx == FPLX.PTFP || fpxx.fplx == FPLX.ZYFP)
				{
					try
					{
						Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSavePTSql(false));
					}
					catch
					{
						Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSavePTSql(true));
					}
				}
				else
				{
					if (fpxx.fplx == FPLX.DZFP || fpxx.fplx == FPLX.JSFP)
					{
						try
						{
							Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSaveDZSql(false));
						}
						catch
						{
							Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSaveDZSql(true));
						}
					}
					else
					{
						if (fpxx.fplx == FPLX.ESC)
						{
							Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSaveESCSql());
						}
						else
						{
							if (fpxx.fplx == FPLX.JDCFP)
							{
								Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSaveJDCSql());
							}
							else
							{
								throw new Exception("不支持此发票类型：" + fpxx.fplx.ToString());
							}
						}
					}
				}
				Sqlite3.ExecuteTransaction(fpxx.xfsh, "system", YYTaxDevice._directory, fpxx.GetUpdateDjbhSql());
				Sqlite3.ExecuteTransaction(fpxx.xfsh, fpxx.skpbh, YYTaxDevice._directory, fpxx.GetSaveFpsczt());
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		/// <summary>
		/// Reads device information afresh instead of using the cached skpxx, so the time is
		/// current.
		/// </summary>
		public DateTime GetDeviceTime()
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			DateTime dqsj;
			try
			{
				SKPXXCX sKPXXCX = SKPXXCX.Operate(YYTaxDevice._password, true);
				dqsj = sKPXXCX.dqsj;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return dqsj;
		}
		/// <summary>
		/// Returns lxkpsc from fresh monitoring data for the given type code.
		/// </summary>
		public int GetOffLineTime(string fplxdm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			int lxkpsc;
			try
			{
				SKPXXCX sKPXXCX = SKPXXCX.Operate(YYTaxDevice._password, true);
				JKSJCX jKSJCX = JKSJCX.Operate(sKPXXCX.nsrsbh, sKPXXCX.skpbh, YYTaxDevice._password, fplxdm, true);
				lxkpsc = jKSJCX.lxkpsc;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return lxkpsc;
		}
		/// <summary>
		/// Any failure is swallowed, leaving the result default or partly filled. For example, if
		/// fphm does not parse as uint, TypeCode is set while InvNo stays 0 and OffTime keeps its
		/// default.
		/// </summary>
		public InvSimpleDetail GetFirstOffLineInv(string fplxdm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			InvSimpleDetail result;
			try
			{
				InvSimpleDetail detail = default(InvSimpleDetail);
				try
				{
					SKPXXCX sKPXXCX = SKPXXCX.Operate(YYTaxDevice._password, true);
					Fpxx fpxx = FPCX.OperateWSC(sKPXXCX.nsrsbh, sKPXXCX.skpbh, YYTaxDevice._password, fplxdm);
					detail.TypeCode = fpxx.fpdm;
					detail.InvNo = uint.Parse(fpxx.fphm);
					detail.OffTime = DateTime.Parse(fpxx.KPRQ);
				}
				catch
				{
				}
				result = detail;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// The total comes from the monitoring data, and the offline amount comes from a separate
		/// FPCX query for the same type code.
		/// </summary>
		public OfflineInvAmount GetOfflineInvAmout(string fplxdm)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			OfflineInvAmount result;
			try
			{
				OfflineInvAmount amount = default(OfflineInvAmount);
				SKPXXCX sKPXXCX = SKPXXCX.Operate(YYTaxDevice._password, true);
				JKSJCX jKSJCX = JKSJCX.Operate(sKPXXCX.nsrsbh, sKPXXCX.skpbh, YYTaxDevice._password, fplxdm, true);
				amount.InvTotalAmount = jKSJCX.lxzsljje;
				amount.InvAmount = FPCX.OperateOfflineAmount(sKPXXCX.nsrsbh, sKPXXCX.skpbh, YYTaxDevice._password, fplxdm);
				result = amount;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Static and takes its own password, so it works without CreateInstance, though it still
		/// shares skplock.
		/// </summary>
		public static Swjg GetSwjgInfo(string password)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			Swjg result;
			try
			{
				Swjg swjg = new Swjg();
				SKPXXCX sKPXXCX = SKPXXCX.Operate(password, true);
				swjg.DM = sKPXXCX.swjgdm;
				swjg.MC = sKPXXCX.swjgmc;
				result = swjg;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
		/// <summary>
		/// Static and takes its own password, so it works without CreateInstance, though it still
		/// shares skplock.
		/// </summary>
		public static string GetNsrsbh(string password)
		{
			object obj;
			Monitor.Enter(obj = YYTaxDevice.skplock);
			string nsrsbh;
			try
			{
				SKPXXCX sKPXXCX = SKPXXCX.Operate(password, true);
				nsrsbh = sKPXXCX.nsrsbh;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return nsrsbh;
		}
		public bool HaveAuth_DZFP()
		{
			return !string.IsNullOrEmpty(YYTaxDevice.ptlx_dz);
		}
		public bool HaveAuth_DZZY()
		{
			return !string.IsNullOrEmpty(YYTaxDevice.ptlx_dzzy);
		}
		/// <summary>
		/// Creates the four locks and sets the upload interval to 10000 ms, which is 10 seconds.
		/// </summary>
		static YYTaxDevice()
		{
			YYTaxDevice.padlock = new object();
			YYTaxDevice.arglock = new object();
			YYTaxDevice.skplock = new object();
			YYTaxDevice.certlock = new object();
			YYTaxDevice._interval = 10000.0;
		}
	}
}
