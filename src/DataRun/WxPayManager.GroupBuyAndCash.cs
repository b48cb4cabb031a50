/*
 * Runs scheduled shop jobs against an Oracle database. Each job reads its candidate rows with
 * DBHelper.ExecuteSelectCommand, matches related rows in memory with DataTable.Select, and writes
 * back with per-row SQL, either parameterized or string-built. The jobs approve group-buy refunds,
 * store picking-season day numbers, roll review stars up to products and shops, and switch
 * reserved products to on-sale. Withdrawal payout runs from DS_Cash into wx_DS_PayBank, which
 * calls WxPayAPI.PayBank.Run and marks the DS_BILLCASH row paid only when the reply succeeds at
 * both levels. Failures go to WriteLog.AddErrorLog instead of being thrown, and several loops
 * catch per row so one bad row does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using Mydb;

namespace DataRun
{
    public partial class WxPayManager
    {

        /// <summary>
        /// 退款同意（微信支付）
        /// </summary>
        public void Group_RefundAgree()
        {
            // Each pending group refund is handled on its own, with no shared transaction. It
            // writes a DS_BILLREFUND record, a follow-up DS_ORDERREFUND row, and an increase to
            // the group order's refunded quantity. Rows whose newest refund state is no longer "0"
            // are skipped, so running this job again does not repeat refunds that were already
            // written.
            try
            {
                // Both B.FLAGSTATE=0 and B.FLAGSTATE=A.FLAGORDERREFUND are required, so only
                // refund rows with flag 0 qualify. The where clause filters on A's columns, so
                // order lines with no refund row never appear despite the left join.
                string sql = "select A.ORDERLIST_ID,A.REFUNFLAG,A.REFUNDFEE,B.ORDER_ID,B.USER_ID,C.FLAGPAYMENT,C.TRADENO,C.ALLPRICE,B.SHANGPIN_PRICE,B.SHANGPIN_NUM,C.TRANSPORTPRICE,C.REFUNDFEEUNDER,C.REFUNDFEE as REFUNDFEE_ALL,C.SHOP_ID,C.GROUP_ORDER_ID,A.TIMEWRITE,A.FLAGORDERREFUND " +
                        "from DS_ORDER C,DS_ORDERLIST B left join DS_ORDERREFUND A on A.ORDERLIST_ID=B.ID  " +
                        "where A.GROUP_REFUND_FLAG=2 and B.FLAGSTATE=0 and C.ID=B.ORDER_ID and B.FLAGSTATE=A.FLAGORDERREFUND";
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                // A failed or empty query ends the job with nothing to do.
                if (dt == null || dt.Rows.Count <= 0)
                {
                    return;
                }
                // For three rows the placeholder string is
                // ":ORDERLIST_ID0,:ORDERLIST_ID1,:ORDERLIST_ID2", with one parameter per row bound
                // to the same names. This keeps the IN list parameterized whatever its length.
                Object[] selOLi = dt.AsEnumerable().Select(c => c["ORDERLIST_ID"]).ToArray();
                string selOLiStr = string.Join(",", selOLi.Select((v, n) => ":ORDERLIST_ID" + n));
                Oracle.DataAccess.Client.OracleParameter[] selOLiParam = selOLi.Select((v, n) => new Oracle.DataAccess.Client.OracleParameter(":ORDERLIST_ID" + n, v.ToString())).ToArray();

                sql = $"select * from( select ORDERLIST_ID,FLAGORDERREFUND,row_number() over(partition by ORDERLIST_ID order by TIMEWRITE desc) as rowIndex from DS_ORDERREFUND where ORDERLIST_ID in ({selOLiStr})) where rowIndex=1 ";
                DataTable dt2 = DBHelper.ExecuteSelectCommand(sql, selOLiParam);

                // Several order lines of one order share a TRADENO, so the IN list can repeat a
                // value; IN returns each payment row once anyway.
                Object[] selTradeNo = dt.AsEnumerable().Select(c => c["TRADENO"]).ToArray();
                string selTradeNoStr = string.Join(",", selTradeNo.Select((v, n) => ":TRADENO" + n));
                Oracle.DataAccess.Client.OracleParameter[] selTradeNoParam = selTradeNo.Select((v, n) => new Oracle.DataAccess.Client.OracleParameter(":TRADENO" + n, v.ToString())).ToArray();
                sql = $"select TRANSACTIONID,ID,TRADENO,TOTALFEE from DS_BILLPAYMENT where TRADENO in ({selTradeNoStr})";
                DataTable dt3 = DBHelper.ExecuteSelectCommand(sql, selTradeNoParam);
                // dt2 and dt3 were fetched once for all rows, so the loop only does in-memory
                // lookups before its writes.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string ORDERLIST_ID = dt.Rows[i]["ORDERLIST_ID"].ToString();
                        string USER_ID = dt.Rows[i]["USER_ID"].ToString();
                        string SHOP_ID = dt.Rows[i]["SHOP_ID"].ToString();
                        string ORDER_ID = dt.Rows[i]["ORDER_ID"].ToString();
                        string FLAGPAYMENT = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string TRADENO = dt.Rows[i]["TRADENO"].ToString();
                        string ALLPRICE = dt.Rows[i]["ALLPRICE"].ToString();
                        string REFUNDFEE_ALL = dt.Rows[i]["REFUNDFEE_ALL"].ToString();
                        string REFUNDFEE = dt.Rows[i]["REFUNDFEE"].ToString();
                        string SHANGPIN_PRICE = dt.Rows[i]["SHANGPIN_PRICE"].ToString();
                        string SHANGPIN_NUM = dt.Rows[i]["SHANGPIN_NUM"].ToString();
                        string GROUP_ORDER_ID = dt.Rows[i]["GROUP_ORDER_ID"].ToString();

                        // The id is quoted in the filter expression, so the match is a string
                        // comparison against ORDERLIST_ID.
                        DataRow[] drOrderRefundSel = dt2.Select(string.Format("ORDERLIST_ID='{0}'", ORDERLIST_ID));
                        if (drOrderRefundSel.Length <= 0)
                        {
                            WriteLog.AddErrorLog("Group_RefundAgree", "支付表中无订单，orderListId:" + ORDERLIST_ID);
                            continue;
                        }
                        string FLAGORDERREFUND = drOrderRefundSel[0]["FLAGORDERREFUND"].ToString();
                        if (FLAGORDERREFUND != "0")
                        {
                            //已经退款成功，不需要处理了
                            continue;
                        }
                        // The dictionary is keyed by SQL text, so the three statements below must
                        // stay textually distinct within one row's batch.
                        Dictionary<string, Oracle.DataAccess.Client.OracleParameter[]> sqlDic = new Dictionary<string, Oracle.DataAccess.Client.OracleParameter[]>();
                        //DS_BILLREFUND
                        DataRow[] drSel = dt3.Select(string.Format("TRADENO='{0}'", TRADENO));
                        if (drSel.Length <= 0)
                        {
                            WriteLog.AddErrorLog("Group_RefundAgree", "支付表中无订单，tradeno:" + TRADENO);
                            continue;
                        }
                        string BILLPAYMENT_ID = drSel[0]["ID"].ToString();
                        string TOTALFEE = drSel[0]["TOTALFEE"].ToString();
                        string TRANSACTIONID = drSel[0]["TRANSACTIONID"].ToString();

                        // The new ID is max(ID)+1 over the whole table, computed inside the
                        // insert. The order line id is also stored as TRADENO_REFUND.
                        sql = "insert into DS_BILLREFUND (ID,REFUNDFEE,ORDER_ID,TRADENO_REFUND,ORDERLIST_ID,SHOP_ID,USER_ID,FLAGPAYMENT,TRANSACTIONID,TRADENO,TOTALFEE,TIMEREFUND) " +
                                "select max(ID)+1,:REFUNDFEE,:ORDER_ID,:TRADENO_REFUND,:ORDERLIST_ID,:SHOP_ID,:USER_ID,:FLAGPAYMENT,:TRANSACTIONID,:TRADENO,:TOTALFEE,SYSDATE from DS_BILLREFUND";
                        Oracle.DataAccess.Client.OracleParameter[] Param = new Oracle.DataAccess.Client.OracleParameter[] {
                                    new Oracle.DataAccess.Client.OracleParameter(":REFUNDFEE", REFUNDFEE),
                                    new Oracle.DataAccess.Client.OracleParameter(":ORDER_ID", ORDER_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":TRADENO_REFUND", ORDERLIST_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":ORDERLIST_ID", ORDERLIST_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":SHOP_ID", SHOP_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":USER_ID", USER_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":FLAGPAYMENT", FLAGPAYMENT),
                                    new Oracle.DataAccess.Client.OracleParameter(":TRANSACTIONID", TRANSACTIONID),
                                    new Oracle.DataAccess.Client.OracleParameter(":TRADENO", TRADENO),
                                    new Oracle.DataAccess.Client.OracleParameter(":TOTALFEE", TOTALFEE),
                                };
                        sqlDic.Add(sql, Param);

                        sql = "insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,SHOP_USERID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,MANAGER_ID,GROUP_REFUND_FLAG,TIMEWRITE) " +
                                "select max(ID)+1,:USER_ID,:SHOP_ID,:SHOP_USERID,:ORDERLIST_ID,:BEIZHU,:FLAGORDERREFUND,:FLAGSHOW,:MANAGER_ID,:GROUP_REFUND_FLAG,SYSDATE from DS_ORDERREFUND";
                        Param = new Oracle.DataAccess.Client.OracleParameter[] {
                                    new Oracle.DataAccess.Client.OracleParameter(":USER_ID", USER_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":SHOP_ID", SHOP_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":SHOP_USERID", ""),
                                    new Oracle.DataAccess.Client.OracleParameter(":ORDERLIST_ID", ORDERLIST_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":BEIZHU", "我们将在5个工作日内退款"),
                                    new Oracle.DataAccess.Client.OracleParameter(":FLAGORDERREFUND", "15"),
                                    new Oracle.DataAccess.Client.OracleParameter(":FLAGSHOW", "2"),
                                    new Oracle.DataAccess.Client.OracleParameter(":MANAGER_ID", "1"),
                                    new Oracle.DataAccess.Client.OracleParameter(":GROUP_REFUND_FLAG", "2")
                                };
                        sqlDic.Add(sql, Param);
                        // Adds this line's quantity to the group order's running refunded count.
                        // Example: an existing 3 and SHANGPIN_NUM 2 give 5.
                        sql = "update DS_GROUP_ORDER set SHANGPIN_SUM_REFUND=SHANGPIN_SUM_REFUND+:SHANGPIN_SUM_REFUND where GROUP_ORDER_ID=:GROUP_ORDER_ID";
                        Param = new Oracle.DataAccess.Client.OracleParameter[] {
                                    new Oracle.DataAccess.Client.OracleParameter(":GROUP_ORDER_ID", GROUP_ORDER_ID),
                                    new Oracle.DataAccess.Client.OracleParameter(":SHANGPIN_SUM_REFUND", SHANGPIN_NUM),
                                };
                        sqlDic.Add(sql, Param);

                        // A result of zero or less is only logged; the row is not retried within
                        // this run.
                        int falgInsertList = DBHelper.ExecuteNonQueryNum(sqlDic);
                        if (falgInsertList <= 0)
                        {
                            WriteLog.AddErrorLog("Group_RefundAgree", "sql运行失败,tradeno:" + TRADENO);
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Per-row catch, so a conversion or database error on one row does not
                        // stop the rest.
                        WriteLog.AddErrorLog("Group_RefundAgree", ex1);
                    }
                }


            }
            catch (Exception ex)
            {
                // Catches failures in the three batch queries, which end the whole job.
                WriteLog.AddErrorLog("Group_RefundAgree", ex);
            }
        }

        public void Group_SharePlayImage()
        {
        }

        /// <summary>
        /// 订阅模板消息推送（拼团）
        /// </summary>
        public void SubscribeMessageGroupBuy()
        {
            // The whole request body is one literal JSON string: recipient, template id, a
            // mini-program page path with an orderGroupId query, state, language and five data
            // fields. Nothing in it comes from the database.
            string templateInfo = "{\"touser\": \"OPENID_PLACEHOLDER\",\"template_id\": \"TEMPLATE_ID_PLACEHOLDER\", \"page\": \"packagetuangou/pages/cs_tg_detail/cs_tg_detail?orderGroupId=1000059\",\"miniprogram_state\":\"developer\",\"lang\":\"zh_CN\",\"data\": {\"thing1\": { \"value\": \"示例商城特色农产品\"},\"amount2\": {\"value\": \"￥35\"},\"date4\": {\"value\": \"2020年05月20日\" } ,\"date7\": {\"value\": \"2020-5-20 18:00:00\"},\"thing5\": { \"value\": \"已拼团成功，请等待店铺发货\"}}}";
            // The literal body and a literal token string are passed as they are to
            // DataManagerService.SubscribeMessage.
            DataManagerService.SubscribeMessage("ACCESS_TOKEN_PLACEHOLDER", templateInfo);
        }

        /// <summary>
        /// 计算采摘季节
        /// </summary>
        public void Garden_ProuductDay()
        {
            // Turns each picking product's start and end dates into day-of-year numbers in the
            // current year, plus a flag for whether the season crosses the new year.
            try
            {
                string sql = "select ID,TIMESTART,TIMEEND,PRODUCTID from T_PICKPRODUCT ";
                DataTable dataTable = DBHelper.ExecuteSelectCommand(sql);

                // Each row is converted and written on its own, with its own catch.
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    try
                    {
                        DateTime timestart = Convert.ToDateTime(dataTable.Rows[i]["TIMESTART"]);
                        DateTime timeend = Convert.ToDateTime(dataTable.Rows[i]["TIMEEND"]);
                        string pproductid = dataTable.Rows[i]["PRODUCTID"].ToString();

                        // Only month and day are kept, re-dated into the current year. In a
                        // non-leap year, a start of 03-01 gives 60 and an end of 05-31 gives 151.
                        // A 02-29 date in a non-leap year fails to convert, and the row is logged
                        // by the catch below.
                        int start_day = Convert.ToDateTime(DateTime.Now.ToString("yyyy") + "-" + timestart.ToString("MM-dd")).DayOfYear;//开始时间
                        int end_day = Convert.ToDateTime(DateTime.Now.ToString("yyyy") + "-" + timeend.ToString("MM-dd")).DayOfYear;//结束时间
                        // Example: in a non-leap year, a start of 11-01 gives 305 and an end of
                        // 02-28 gives 59. Since 305 > 59, is_year is "1", the crossing case; 60 to
                        // 151 gives "2".
                        string is_year = start_day <= end_day ? "2" : "1";//表示该季节的采摘是否是跨年
                        // The update is keyed by PRODUCTID, not by the row ID. If several rows
                        // share a product, each is updated in turn and the last row processed
                        // wins.
                        sql = "update T_PICKPRODUCT set START_DAY=:START_DAY,END_DAY=:END_DAY,IS_YEAR=:IS_YEAR where PRODUCTID=:PRODUCTID";
                        Oracle.DataAccess.Client.OracleParameter[] paramter = new Oracle.DataAccess.Client.OracleParameter[]
                        {
                            new Oracle.DataAccess.Client.OracleParameter(":PRODUCTID",pproductid),
                            new Oracle.DataAccess.Client.OracleParameter(":START_DAY",start_day),
                            new Oracle.DataAccess.Client.OracleParameter(":END_DAY",end_day),
                            new Oracle.DataAccess.Client.OracleParameter(":IS_YEAR",is_year)
                        };

                        bool falg = DBHelper.ExecuteNonQuery(sql, paramter);
                        if (!falg)
                        {
                            WriteLog.AddErrorLog("Garden_ProuductDay", "sql运行失败：" + sql);
                        }
                    }
                    catch (Exception ex1)
                    {
                        WriteLog.AddErrorLog("Garden_ProuductDay", ex1);
                    }
                }

            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("Garden_ProuductDay", ex);
            }
        }

        /// <summary>
        /// Product stars are plain averages of STAR_SP over reviews with FLAG=1. Shop stars are a
        /// weighted average of three per-shop averages, using weights from DS_PARAM_STAR_WEIGHT.
        /// This method has no catch, so an exception ends it and reaches the caller.
        /// </summary>
        public void CaculateStar()
        {
            //商品的星级计算方式：星级商品的星级=所有评论此商品的评论星级平均值。
            string sql = "select SHANGPIN_ID,SHOP_ID from DS_EVALUATE where FLAG=1 ";
            DataTable dataTable = DBHelper.ExecuteSelectCommand(sql);

            // ToTable(true, ...) removes duplicates, giving one row per shop and one per product
            // that has reviews.
            DataTable dt2 = dataTable.DefaultView.ToTable(true, new string[] { "SHOP_ID" });
            DataTable dt1 = dataTable.DefaultView.ToTable(true, new string[] { "SHANGPIN_ID" });
            Oracle.DataAccess.Client.OracleParameter[] paramter;
            #region 更新商品星级
            //更新商品星级
            StringBuilder selOrd1 = new StringBuilder();
            List<Oracle.DataAccess.Client.OracleParameter> paramList1 = new List<Oracle.DataAccess.Client.OracleParameter>();
            for (int j = 0; j < dt1.Rows.Count; j++)
            {
                // Builds " or SHANGPIN_ID=:SHANGPIN_ID0 or SHANGPIN_ID=:SHANGPIN_ID1…", with one
                // bound parameter per product.
                selOrd1.AppendFormat(" or SHANGPIN_ID=:SHANGPIN_ID{0}", j);
                paramList1.Add(new Oracle.DataAccess.Client.OracleParameter(string.Format(":SHANGPIN_ID{0}", j), dt1.Rows[j]["SHANGPIN_ID"].ToString()));
            }
            if (dt1.Rows.Count > 0)
            {
                // Trim strips the leading " or " characters from both ends. The string ends in a
                // digit, so only the front is cut, giving "SHANGPIN_ID=:SHANGPIN_ID0 or …". The
                // average is cast to three decimals.
                sql = string.Format($"select cast( AVG(STAR_SP) as decimal(4,3)) as STAR_SP,SHANGPIN_ID from DS_EVALUATE where  FLAG=1 and {("(" + selOrd1.ToString().Trim(' ', 'o', 'r') + ")")} group by SHANGPIN_ID");
                DataTable dt11 = DBHelper.ExecuteSelectCommand(sql, paramList1.ToArray());
                for (int i = 0; i < dt1.Rows.Count; i++)
                {
                    string shangpinId = dt1.Rows[i]["SHANGPIN_ID"].ToString();
                    // The id goes into the filter expression unquoted, so it is compared as a
                    // number.
                    DataRow[] shop = dt11.Select(string.Format("SHANGPIN_ID={0}", shangpinId));
                    if (shop.Length > 0)
                    {
                        sql = "update DS_SHANGPIN set STAR_EVALUATE=:STAR_EVALUATE where ID=:SHANGPIN_ID";
                        paramter = new Oracle.DataAccess.Client.OracleParameter[] {
                                        new Oracle.DataAccess.Client.OracleParameter(":STAR_EVALUATE", shop[0]["STAR_SP"].ToString()),
                                        new Oracle.DataAccess.Client.OracleParameter(":SHANGPIN_ID", shangpinId)
                                    };
                        bool falg1 = DBHelper.ExecuteNonQuery(sql, paramter);
                        if (!falg1)
                        {
                            WriteLog.AddErrorLog("CaculateStar", "更新商品星级失败，商品Id：" + shangpinId);
                        }
                    }
                }
            }
            #endregion
            // The shop pass reuses the same builder and parameter list, cleared first so no
            // product conditions leak into the shop query.
            if (dt2.Rows.Count > 0)
            {
                selOrd1.Clear();
                paramList1.Clear();
                for (int j = 0; j < dt2.Rows.Count; j++)
                {
                    selOrd1.AppendFormat(" or SHOP_ID=:SHOP_ID{0}", j);
                    paramList1.Add(new Oracle.DataAccess.Client.OracleParameter(string.Format(":SHOP_ID{0}", j), dt2.Rows[j]["SHOP_ID"].ToString()));
                }
                // One row per shop with three averages, each cast to decimal(4,3).
                sql = string.Format($"select cast(AVG(STAR_SP) as decimal(4,3)) as STAR_SP,cast(AVG(STAR_TRAN) as decimal(4,3)) as STAR_TRAN,cast(AVG(STAR_SERVICE) as decimal(4,3)) as STAR_SERVICE,SHOP_ID from DS_EVALUATE where FLAG=1 and ({selOrd1.ToString().Trim(' ', 'o', 'r')}) group by SHOP_ID");
                DataTable dt3 = DBHelper.ExecuteSelectCommand(sql, paramList1.ToArray());
                #region 更新店铺星级
                //查找星级权重
                DataTable dt5 = DBHelper.ExecuteSelectCommand($"select STAR_SP_WEIGHT,STAR_TRAN_WEIGHT,STAR_SERVICE_WEIGHT,STAR_SP_WEIGHT+STAR_TRAN_WEIGHT+STAR_SERVICE_WEIGHT as STAR_ALL from DS_PARAM_STAR_WEIGHT where FLAG=1");


                for (int i = 0; i < dt2.Rows.Count; i++)
                {
                    string shopId = dt2.Rows[i]["SHOP_ID"].ToString();
                    DataRow[] shop = dt3.Select(string.Format("SHOP_ID={0}", shopId));
                    if (shop.Length > 0)
                    {
                        // Example: averages of 4.6, 4.0 and 5.0 with weights 5, 3 and 2 give
                        // (23+12+10)/10 = 4.5, stored as "4.5". A weight total of zero throws
                        // DivideByZeroException.
                        decimal STAR_AVG1 = (Convert.ToDecimal(shop[0]["STAR_SP"]) * Convert.ToDecimal(dt5.Rows[0]["STAR_SP_WEIGHT"]) + Convert.ToDecimal(shop[0]["STAR_TRAN"]) * Convert.ToDecimal(dt5.Rows[0]["STAR_TRAN_WEIGHT"]) + Convert.ToDecimal(shop[0]["STAR_SERVICE"]) * Convert.ToDecimal(dt5.Rows[0]["STAR_SERVICE_WEIGHT"])) / (Convert.ToDecimal(dt5.Rows[0]["STAR_ALL"]));
                        string STAR_AVG = STAR_AVG1.ToString("0.0");
                        // The shop id is written to BRANCH by BRANCH_ID, together with the three
                        // averages in full precision.
                        sql = "update BRANCH set STAR_AVG=:STAR_AVG,STAR_SP=:STAR_SP,STAR_TRAN=:STAR_TRAN,STAR_SERVICE=:STAR_SERVICE where BRANCH_ID=:BRANCH_ID";
                        paramter = new Oracle.DataAccess.Client.OracleParameter[] {
                                         new Oracle.DataAccess.Client.OracleParameter(":STAR_AVG", STAR_AVG),
                                         new Oracle.DataAccess.Client.OracleParameter(":STAR_SP", shop[0]["STAR_SP"].ToString()),
                                         new Oracle.DataAccess.Client.OracleParameter(":STAR_TRAN", shop[0]["STAR_TRAN"].ToString()),
                                         new Oracle.DataAccess.Client.OracleParameter(":STAR_SERVICE", shop[0]["STAR_SERVICE"].ToString()),
                                         new Oracle.DataAccess.Client.OracleParameter(":BRANCH_ID", shopId)
                                    };
                        bool falg3 = DBHelper.ExecuteNonQuery(sql, paramter);
                        if (!falg3)
                        {
                            WriteLog.AddErrorLog("CaculateStar", "更新店铺星级失败，店铺Id：" + shopId);
                        }
                    }
                }

                #endregion
            }

        }

        /// <summary>
        /// Pays out every withdrawal that is approved, not yet paid (FLAGPAYBANK '0') and marked
        /// WeChat. Each payout is sent one at a time through wx_DS_PayBank.
        /// </summary>
        public void DS_Cash()
        {
            // wx_DS_PayBank sets FLAGPAYBANK to '1' once a payout succeeds and is recorded, which
            // drops that row from this selection on the next run.
            string sql4 = string.Format("select USERID,TRADENO,PAYMENTNO,BANKNO,TRUENAME,FEE,FLAGPAYMENT,FLAGAPPROVED from DS_BILLCASH where FLAGAPPROVED='1' and FLAGPAYBANK='0' and FLAGCASH='WeChat'");
            DataTable dataTable = DBHelper.ExecuteSelectCommand(sql4);
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                string USERID = dataTable.Rows[i]["USERID"].ToString();
                string BANKNO = dataTable.Rows[i]["BANKNO"].ToString();
                string TRUENAME = dataTable.Rows[i]["TRUENAME"].ToString();
                string FLAGPAYMENT = dataTable.Rows[i]["FLAGPAYMENT"].ToString();
                // Converts yuan to fen and truncates. 12.34 becomes 1234, and 12.345 becomes 1234
                // because the cast drops the half fen.
                string FEE = (int)(Convert.ToDecimal(dataTable.Rows[i]["FEE"]) * 100) + "";
                string TRADENO = dataTable.Rows[i]["TRADENO"].ToString();

                // Bank code is passed empty and the note is fixed. The bool result is ignored; it
                // is true on every path anyway.
                wx_DS_PayBank(TRADENO, BANKNO, TRUENAME,"", "店铺提现", FEE, FLAGPAYMENT);
            }
        }

        /// <summary>
        /// Moves reserved products whose sale time has passed to on-sale (FLAGSHANGJIA '2' to '1').
        /// Each change is logged with a snapshot row in DS_SHANGPIN_EDIT.
        /// </summary>
        public void DS_ShangPinReserve()
        {
            // Local time is formatted to match the to_date mask in the query, so the comparison
            // uses this machine's clock.
            string nowTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sql10 = string.Format($"select ID from DS_SHANGPIN where TIME_SALE<=to_date('{nowTime}','YYYY-MM-DD HH24:MI:SS') and FLAGSHANGJIA='2'");
            DataTable dt1 = DBHelper.ExecuteSelectCommand(sql10);
            string shangpinId = string.Empty;
            string count = string.Empty;
            string dataList = string.Empty;
            string falgloop = string.Empty;
            List<string> sqlList = new List<string>();
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                try
                {
                    // The list is cleared for each product, so each batch holds only that
                    // product's two statements.
                    sqlList.Clear();
                    shangpinId = dt1.Rows[i]["ID"].ToString();
                    sql10 = "select KEY,DETAILS,TXT from DS_SHANGPINDETAILS where SHANGPIN_ID=:SHANGPIN_ID";
                    DataTable detailTable = DBHelper.ExecuteSelectCommand(sql10, new Oracle.DataAccess.Client.OracleParameter[] {
                                    new Oracle.DataAccess.Client.OracleParameter(":SHANGPIN_ID", shangpinId)
                                });
                    // The product's detail rows are serialized to JSON and stored as the DETAILS
                    // of the edit snapshot.
                    dataList = JsonConvert.SerializeObject(detailTable);

                    // Re-checks that the product is still reserved just before writing; a product
                    // changed since the first query is left alone.
                    sql10 = $"select count(*) from DS_SHANGPIN where ID='{shangpinId}' and FLAGSHANGJIA='2'";
                    count = DBHelper.ExecuteScalar(sql10);
                    if (!string.IsNullOrEmpty(count) && count != "0")
                    {
                        sql10 = $"update DS_SHANGPIN set FLAGSHANGJIA='1' where ID='{shangpinId}'";
                        sqlList.Add(sql10);
                        // Copies the product's current columns into the edit log, with a fixed
                        // handling note and user "0". Single quotes in the JSON are doubled so the
                        // SQL literal stays well formed.
                        sql10 = $"insert into DS_SHANGPIN_EDIT (SHANGPIN_ID,TYPE_HANDLE,USER_ID,IS_CHECK,SHANGPINNAME,GUIGE,FLAGSHANGJIA,PRICE,TYPE_ID,SHOP_ID,IMAGEURL,DETAILS,TIMEWRITE,KUCUN,KUCUNZONG,ZS_STR,WEIGH,TRANPOSTING,VOLUME,TIME_RESERVE_START,TIME_RESERVE_END,TIME_SALE,TIMEUPDATE)" +
                                $"select ID,'{"后台将预订商品改为上架商品"}','{"0"}',       IS_CHECK,SHANGPINNAME,GUIGE,FLAGSHANGJIA,PRICE,TYPE_ID,SHOP_ID,IMAGEURL,'{dataList.Replace("'", "''")}',      SYSDATE,KUCUN,KUCUNZONG,ZS_STR,WEIGH,TRANPOSTING,VOLUME,TIME_RESERVE_START,TIME_RESERVE_END,TIME_SALE,SYSDATE" +
                                $" from DS_SHANGPIN where ID='{shangpinId}'";
                        sqlList.Add(sql10);
                        // Only return values of 1 and 0 are logged; any other value passes
                        // silently.
                        int falg10 = DBHelper.ExecuteNonQueryNum(sqlList);
                        if (falg10 == 1)
                        {
                            string sqlStr1 = String.Join(";", sqlList);
                            WriteLog.AddErrorLog("DS_ShangPinReserve", "有一条记录未成功");
                        }
                        else if (falg10 == 0)
                        {
                            string sqlStr1 = String.Join(";", sqlList);
                            WriteLog.AddErrorLog("DS_ShangPinReserve", "sql运行失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Per-product catch, so one failure does not stop the remaining products.
                    WriteLog.AddErrorLog("DS_ShangPinReserve", ex);
                }
            }

        }

        #region 发起提现
        /// <summary>
        /// 商家申请提现
        /// </summary>
        /// <param name="tranNo">流水号</param>
        /// <param name="bankNo">银行账号</param>
        /// <param name="bankName">银行账户</param>
        /// <param name="bankCode">账户编码</param>
        /// <param name="beizhu">备注</param>
        /// <param name="fee">提现金额</param>
        /// <param name="payFlag">支付类型：WeChat、AliPay</param>
        /// <returns>返回true</returns>
        public bool wx_DS_PayBank(string tranNo, string bankNo, string bankName, string bankCode, string beizhu, string fee, string payFlag)
        {
            // A successful payout that is recorded sets FLAGPAYBANK to '1', which removes the row
            // from DS_Cash's selection.
            List<string> sqlList = new List<string>();
            string sql = string.Empty;

            WxPayAPI.WxPayConfig wxPayConfig = new WxPayAPI.WxPayConfig(payFlag);
            System.Data.DataTable dt = WxPayAPI.PayBank.Run(tranNo, bankNo, bankName, bankCode, beizhu, fee);

            if (dt.Rows.Count > 0)
            {
                string return_code = dt.Rows[0]["return_code"].ToString();
                string return_msg = dt.Rows[0]["return_msg"].ToString();
                // return_code reports whether the call itself went through, and result_code
                // whether the payout succeeded. Both must be "SUCCESS" before the bill is updated.
                if (return_code == "SUCCESS")
                {
                    string result_code = dt.Rows[0]["result_code"].ToString();
                    string err_code = dt.Rows[0]["err_code"].ToString();
                    string err_code_des = dt.Rows[0]["err_code_des"].ToString();
                    if (result_code == "SUCCESS")
                    {
                        //更新流水表
                        string payment_no = dt.Rows[0]["payment_no"].ToString();
                        //将金额单位由分变成元，保留两位小数
                        string cmmsAmt = (Convert.ToDecimal(dt.Rows[0]["cmms_amt"]) / 100).ToString();
                        // The format indexes are not in order: {4} is the trade number in the
                        // where clause, {5} is the paid flag "1" and {6} is the success time.
                        // return_msg is stored as REASON.
                        sql = string.Format("update DS_BILLCASH set STATUS='{0}',CMMSAMT='{1}',REASON='{2}',PAYMENTNO='{3}',FLAGPAYBANK='{5}',TIMESUCCESS=to_date('{6}','YYYY-MM-DD HH24:MI:SS') where TRADENO='{4}'",
                            result_code, cmmsAmt, return_msg, payment_no, tranNo, "1", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        sqlList.Add(sql);
                        // If this update fails after a successful payout, the row keeps
                        // FLAGPAYBANK '0' and stays in DS_Cash's selection. The case is recorded
                        // with setError and in the log.
                        if (DBHelper.ExecuteNonQueryNum(sqlList) <= 0)
                        {
                            setError("DS", "TRADENO_" + tranNo, "wx_DS_PayBank", "提现成功，sql运行失败", sql);
                            WriteLog.AddErrorLog("CashApply", "------提现成功，sql运行失败，请及时处理：" + sql);
                        }
                    }
                    else
                    {
                        // The transfer was accepted but failed. The error code, description and
                        // all call arguments are logged and the bill is left unchanged.
                        WriteLog.AddErrorLog("CashApply", "------申请提现出错---result_code为FAIL；错误代码：" + err_code + "-----错误信息：" + err_code_des
                        + "---------------参数：" + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
                    }
                }
                else
                {
                    // The call itself failed. return_msg and the arguments are logged and the bill
                    // is left unchanged.
                    WriteLog.AddErrorLog("CashApply", "------申请提现出错---return_code为FAIL；错误信息：" + return_msg
                    + "---------------参数：" + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
                }
            }
            else
            {
                WriteLog.AddErrorLog("CashApply", "------申请提现出错---结果为空；参数："
                    + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
            }


            // The method returns true on every path, so callers cannot tell success from failure
            // by the result.
            return true;
        }

        /// <summary>
        /// 商家申请提现—微信转账
        /// </summary>
        /// <param name="tranNo">流水号</param>
        /// <param name="openId">用户openId</param>
        /// <param name="wxName">微信账号</param>
        /// <param name="beizhu">备注</param>
        /// <param name="fee">提现金额</param>
        /// <param name="payFlag">支付类型：WeChat、AliPay</param>
        /// <returns>返回true</returns>
        public bool wx_DS_PayWeChat(string tranNo, string openId, string wxName, string beizhu, string fee, string payFlag)
        {
            // Makes the WeChat transfer call with the user's openId. The reply codes are read when
            // a row comes back, but no table is updated and the result is always true.
            List<string> sqlList = new List<string>();
            string sql = string.Empty;
            WxPayAPI.WxPayConfig wxPayConfig = new WxPayAPI.WxPayConfig(payFlag);
            System.Data.DataTable dt = WxPayAPI.PayWeChat.Run(tranNo, openId, wxName, beizhu, fee);
            if (dt.Rows.Count > 0)
            {
                string return_code = dt.Rows[0]["return_code"].ToString();
                string return_msg = dt.Rows[0]["return_msg"].ToString();
                if (return_code == "SUCCESS")
                {
                    string result_code = dt.Rows[0]["result_code"].ToString();
                    string err_code = dt.Rows[0]["err_code"].ToString();
                    string err_code_des = dt.Rows[0]["err_code_des"].ToString();
                }
            }

            return true;
        }
        #endregion
    }
}
