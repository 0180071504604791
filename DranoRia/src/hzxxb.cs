/*
 * Builds red-letter information table requests through a Skpc object: it fills the request nodes,
 * calls Operate, and reads result values back with GetValue. OperateRequest first sends the
 * application with ywlx 0. It then switches the same object to ywlx 1, polls until a final status,
 * and turns the return code, message, numbers and status into an FPXT/OUTPUT XML string.
 * OperateQuery sends a single query with ywlx 1 and the caller's invoice type code, and returns
 * status, table number and request number in an HZXXB instance. In OperateRequest the query reuses
 * every node of the application, and only ywlx is edited.
 */
using System;
using System.Xml;
using System.Threading;

namespace DranoRia
{
    /// <summary>
    /// 红字信息表申请
    /// </summary>
    class HZXXB
    {
        #region 主要方法

        /// <summary>
        /// 操作请求
        /// </summary>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="yfpdm">原发票代码</param>
        /// <param name="yfphm">原发票号码</param>
        /// <param name="kpzddm">开票终端代码</param>
        /// <param name="sqrmc">申请人名称</param>
        /// <param name="sqjgmc">申请机关名称</param>
        /// <param name="lxfs">联系方式</param>
        /// <param name="xhdwsbh">销货单位识别号</param>
        /// <param name="xhdwmc">销货单位名称</param>
        /// <param name="ghdwsbh">购方单位识别号</param>
        /// <param name="ghdwmc">购方单位名称</param>
        /// <returns>操作结果</returns>
        public static string OperateRequest(string nsrsbh, string yfpdm, string yfphm, string kpzddm, string sqrmc, string sqjgmc,
            string lxfs, string xhdwsbh, string xhdwmc, string ghdwsbh, string ghdwmc)
        {
            // Every node below is added before the first Operate call; the polling step later
            // resends all of them unchanged except ywlx.
            Skpc skpc = new Skpc("11008", "红字信息表申请与查询");

            skpc.AddNode("nsrsbh", nsrsbh);
            // The invoice type is fixed to 004 here, while OperateQuery takes it from the caller.
            skpc.AddNode("fplxdm", "004");
            skpc.AddNode("yfpdm", yfpdm);
            skpc.AddNode("yfphm", yfphm);
            skpc.AddNode("kpzddm", kpzddm);
            // sqyy, ywlx and zdbz are fixed values in both methods; ywlx 0 makes this first call
            // the application, and it is switched to 1 before polling.
            skpc.AddNode("sqyy", "2");
            skpc.AddNode("ywlx", "0");
            skpc.AddNode("sqrmc", sqrmc);
            skpc.AddNode("sqjgmc", sqjgmc);
            skpc.AddNode("lxfs", lxfs);
            skpc.AddNode("xhdwsbh", xhdwsbh);
            skpc.AddNode("xhdwmc", xhdwmc);
            skpc.AddNode("ghdwsbh", ghdwsbh);
            skpc.AddNode("ghdwmc", ghdwmc);
            skpc.AddNode("zdbz", "2");
                        
            //先申请发票
            try
            {
                // The application reply is not read here; the status, numbers and return code used
                // below are all read after the query calls that follow.
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                //可以是申请成功但返回码不是0的情况（万能锁已断开）
                if (!e.Message.Contains(""))
                {
                    throw e;
                }
            }
            
            //再查询发票
            skpc.EditNode("ywlx", "1");  //查询
            // The loop ends once clzt reads 2 or 3, or after 120 queries (about a minute); a
            // status still pending then is reported as read.
            int queries = 0;
            // Operate runs before the condition is tested, so at least one query is sent even if a
            // status is already final. Example: if the third reply holds clzt 2, the loop exits
            // after three queries and three sleeps.
            do
            {
                skpc.Operate(true);
                // The sleep also follows the last query, so a final reply still waits 500 ms
                // before the result is read.
                Thread.Sleep(500);  //延迟
            } while (skpc.GetValue("clzt") != "2" && skpc.GetValue("clzt") != "3" && ++queries < 120);

            //实例化查询操作结果字段保存服务器
            HZXXB hzxxb = new HZXXB();
            hzxxb.clzt = skpc.GetValue("clzt");
            hzxxb.xxbbh = skpc.GetValue("xxbbh");
            hzxxb.sqdh = skpc.GetValue("sqdh");

            // The reply is built as FPXT, then OUTPUT holding CODE, MESS and DATA, with DATA
            // holding RedInvReqBill and its four child elements.
            XmlDocument doc = new XmlDocument();
            XmlElement output;
            XmlElement code;
            XmlElement mess;
            XmlElement data;
            XmlElement RedInvReqBill;
            XmlElement ReqBillNo;
            XmlElement ResBillNo;
            XmlElement StatusDM;
            XmlElement StatusMC;

            // 创建根节点
            XmlElement fpxt = doc.CreateElement("FPXT");
            doc.AppendChild(fpxt);
            
            // 创建输出节点
            output = doc.CreateElement("OUTPUT");
            fpxt.AppendChild(output);

            // 创建错误代码节点和错误信息节点
            code = doc.CreateElement("CODE");
            // The return code and message are read after the polling loop has ended.
            string ReturnCode = skpc.GetReturnCode();
            // Example: a return code of 0 is written as 0000; any other value, an empty one
            // included, is copied unchanged.
            if (ReturnCode == "0")
            {
                code.InnerText = "0000";
            }
            else
            {
                code.InnerText = ReturnCode;
            }
            output.AppendChild(code);

            mess = doc.CreateElement("MESS");
            mess.InnerText = skpc.GetReturnMessage();
            output.AppendChild(mess);

            // 创建数据节点
            data = doc.CreateElement("DATA");
            output.AppendChild(data);

            // 创建发票表节点
            RedInvReqBill = doc.CreateElement("RedInvReqBill");
            data.AppendChild(RedInvReqBill);

            // 创建申请单编号
            ReqBillNo = doc.CreateElement("ReqBillNo");
            // ReqBillNo takes sqdh and ResBillNo takes xxbbh, both as read after the last query.
            ReqBillNo.InnerText = skpc.GetValue("sqdh");
            RedInvReqBill.AppendChild(ReqBillNo);

            // 创建信息表编号
            ResBillNo = doc.CreateElement("ResBillNo");
            ResBillNo.InnerText = skpc.GetValue("xxbbh");
            RedInvReqBill.AppendChild(ResBillNo);

            // 创建处理状态代码
            StatusDM = doc.CreateElement("StatusDM");
            // StatusDM and StatusMC are appended empty and filled by the switch below, so their
            // element order is the same for every status.
            RedInvReqBill.AppendChild(StatusDM);

            // 创建处理状态名称
            StatusMC = doc.CreateElement("StatusMC");
            RedInvReqBill.AppendChild(StatusMC);            

            // After the loop 2 or 3 is expected; the other cases report a request still pending
            // when the polling stopped, or any other value read here.
            string clzt = skpc.GetValue("clzt");
            // Example: clzt 3 gives StatusDM 3 with the rejected text, while clzt 2 gives the
            // fixed code TZD0000 instead of 2; an unlisted value such as 5 is echoed as the code
            // with the unknown-status text.
            switch (clzt)
            {
                case "0":
                    StatusDM.InnerText = "0";
                    StatusMC.InnerText = "未处理";
                    break;
                case "1":
                    StatusDM.InnerText = "1";
                    StatusMC.InnerText = "已提交";
                    break;
                case "2":
                    StatusDM.InnerText = "TZD0000";
                    StatusMC.InnerText = "审核通过";
                    break;
                case "3":
                    StatusDM.InnerText = "3";
                    StatusMC.InnerText = "审核不通过";
                    break;
                default:
                    StatusDM.InnerText = clzt;
                    StatusMC.InnerText = "未知状态";
                    break;
            }

            // No XML declaration was added, so the returned string starts directly with the FPXT
            // element.
            return doc.InnerXml;
        }

        /// <summary>
        /// 操作查询
        /// </summary>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="fplxdm">发票类型代码</param>
        /// <param name="yfpdm">原发票代码</param>
        /// <param name="yfphm">原发票号码</param>
        /// <param name="kpzddm">开票终端代码</param>
        /// <param name="sqrmc">申请人名称</param>
        /// <param name="sqjgmc">申请机关名称</param>
        /// <param name="lxfs">联系方式</param>
        /// <param name="xhdwsbh">销货单位识别号</param>
        /// <param name="xhdwmc">销货单位名称</param>
        /// <param name="ghdwsbh">购方单位识别号</param>
        /// <param name="ghdwmc">购方单位名称</param>
        /// <returns>操作结果</returns>
        public static HZXXB OperateQuery(string nsrsbh, string fplxdm, string yfpdm, string yfphm, string kpzddm, string sqrmc,
            string sqjgmc, string lxfs, string xhdwsbh, string xhdwmc, string ghdwsbh, string ghdwmc)
        {
            // Unlike OperateRequest, this sends one query with ywlx 1 and does not poll, so the
            // status returned may still be 0 or 1.
            Skpc skpc = new Skpc("11008", "红字信息表申请与查询");

            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("yfpdm", yfpdm);
            skpc.AddNode("yfphm", yfphm);
            skpc.AddNode("kpzddm", kpzddm);
            skpc.AddNode("sqyy", "2");
            skpc.AddNode("ywlx", "1");
            skpc.AddNode("sqrmc", sqrmc);
            skpc.AddNode("sqjgmc", sqjgmc);
            skpc.AddNode("lxfs", lxfs);
            skpc.AddNode("xhdwsbh", xhdwsbh);
            skpc.AddNode("xhdwmc", xhdwmc);
            skpc.AddNode("ghdwsbh", ghdwsbh);
            skpc.AddNode("ghdwmc", ghdwmc);
            skpc.AddNode("zdbz", "2");

            // Without a try block, any exception from Operate reaches the caller directly.
            skpc.Operate(true);

            //实例化查询操作结果字段保存服务器
            HZXXB hzxxb = new HZXXB();
            hzxxb.clzt = skpc.GetValue("clzt");
            hzxxb.xxbbh = skpc.GetValue("xxbbh");
            hzxxb.sqdh = skpc.GetValue("sqdh");

            // Only the three result fields are kept; the return code and message of this call are
            // not passed on.
            return hzxxb;
        }

        #endregion

        #region 操作结果状态和结果

        /// <summary>
        /// 处理状态
        /// </summary>
        internal string clzt;

        /// <summary>
        /// 信息表编号
        /// </summary>
        internal string xxbbh;

        /// <summary>
        /// 申请单编号
        /// </summary>
        internal string sqdh;

        #endregion
    }
}
