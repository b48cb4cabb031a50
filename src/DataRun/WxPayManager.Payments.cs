/*
 * Runs batch jobs over Oracle tables for prepaid cards and for payment and refund settlement
 * through WeChat Pay, Alipay or the user balance. CardMake turns pending DS_CARD_TMP requests into
 * numbered cards with random six-digit passwords and bulk-loads them into DS_CARD_NONE. The two
 * order-confirm methods read payments flagged '6', query the gateway for each one, check the
 * amount and merchant order ID, and set the flag to '1' when both match. wx_orderRefundConfirm
 * checks pending refund rows against order and payment records, issues the refund, and then runs
 * the ledger, account and flag updates as one collected batch. Failures go to setError or WriteLog
 * instead of being thrown to the caller.
 */
using Mydb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using DataRun;
using AlipayAPI;
using Newtonsoft.Json.Linq;
using Oracle.DataAccess.Client;
namespace DataRun
{
    public partial class WxPayManager
    {

        /// <summary>
        /// Static, so it is read from SettingManager once for the type and shared by every
        /// WxPayManager instance.
        /// </summary>
        static readonly string host = new SettingManager().TranApiHost;
        const string path = "/kdi";
        const string method = "GET";
        const string appcode = "YOUR_APPCODE";

        #region 制卡
        /// <summary>
        /// Each pending request is handled in turn: validate it, number and generate its cards,
        /// bulk-insert them, then mark the request done.
        /// </summary>
        public void CardMake()
        {
            try
            {
                // Each FLAG='1' row is one card request: the manager who made it, the face value
                // of every card, and how many cards to create.
                string strSql = "select MANAGER_ID,FEE,CARD_NUM from DS_CARD_TMP where FLAG='1'";
                DataTable dtOrder = DBHelper.ExecuteSelectCommand(strSql);
                DataTable dtCard = new DataTable();
                // The same names serve as the DataTable columns and as the target columns passed
                // to BulkToDB, so they must match column names in DS_CARD_NONE.
                string[] cols = new string[] { "CARD_NO", "CARD_PASS", "FEE", "IS_CARD",  "TIME_WRITE_MADE", "MANAGER_ID_MADE" };
                for (int i = 0; i < cols.Length; i++)
                {
                    dtCard.Columns.Add(cols[i], typeof(string));
                }
                // TIME_WRITE_MADE becomes a DateTime column so the bulk copy sends a date; the
                // formatted dtNow string is converted when the row is added.
                dtCard.Columns["TIME_WRITE_MADE"].DataType = typeof(DateTime);
                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    // Cleared for every request so each bulk write carries only that request's
                    // cards and not those already stored.
                    dtCard.Clear();
                    string cardNum = dtOrder.Rows[i]["CARD_NUM"].ToString();
                    string fee = dtOrder.Rows[i]["FEE"].ToString();
                    string managerId = dtOrder.Rows[i]["MANAGER_ID"].ToString();
                    // The fee must be above zero with at most three decimals, e.g. "50" or "0.5".
                    // A bad row returns from the whole method, so the later rows in dtOrder are
                    // left for the next run.
                    if (!IsNumericTwo(fee, false))
                    {
                        WriteLog.AddErrorLog("CardChargeMake", "参数错误，金额格式不对:fee--" + fee);
                        return;
                    }
                    // The count must be a positive integer without a leading zero, e.g. "20"; "0"
                    // or "020" stops the run here.
                    if (!IsNumeric(cardNum, false))
                    {
                        WriteLog.AddErrorLog("CardChargeMake", "参数错误，数量格式不对:cardNum--" + cardNum);
                        return;
                    }
                    int num = Convert.ToInt32(cardNum);
                    string dtNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Takes the largest numeric CARD_NO in each of the three card tables and adds
                    // one to the highest. Maxima of 1000, 1200 and null give 1201.
                    strSql = "select Max(CARD_NO)+1 from (select Max(Cast(CARD_NO as decimal)) as CARD_NO from DS_CARD_NONE union select Max(Cast(CARD_NO as decimal)) as CARD_NO from DS_CARD_ON union select Max(Cast(CARD_NO as decimal)) as CARD_NO from DS_CARD_ALREADY) b";
                     
                    string cardNote = DBHelper.ExecuteScalar(strSql);
                    int noteInt = 0;
                    // When all three tables are empty the scalar comes back empty and numbering
                    // starts from 0.
                    if (!string.IsNullOrEmpty(cardNote))
                    {
                        noteInt = Convert.ToInt32(cardNote);
                    }
                    for (int j = 1; j <= num; j++)
                    {
                        // Pauses 100 ms for every card, so a request for 50 cards takes at least
                        // five seconds.
                        Thread.Sleep(100);
                        // The number grows by j, not by 1: starting from 1201, three cards get
                        // 1202, 1204 and 1207.
                        noteInt = noteInt + j;
                        // Each card gets an independent six-digit password drawn from ALLCHAR_INT,
                        // so two cards can end up with the same password.
                        string passInt = GenerateString(6, ALLCHAR_INT);

                        

                         dtCard.Rows.Add(new string[] {noteInt + "",
                    passInt, fee,
                    "1", dtNow,
                    managerId});

                    }

                    // Cards are written before the request is flagged; an exception thrown by
                    // BulkToDB goes to the outer catch and ends the whole run.
                    if (!BulkToDB(dtCard, "DS_CARD_NONE", cols, cols))
                    {
                        WriteLog.AddErrorLog("CardMake", "入库失败");
                        return;
                    }

                    // Flags every pending row of this manager, not only the current one; rows of
                    // that manager already loaded into dtOrder are still processed in this run.
                    strSql = "update DS_CARD_TMP set FLAG='2' where MANAGER_ID=:MANAGER_ID and FLAG='1'";

                    OracleParameter[] parameter = new OracleParameter[]{
                new OracleParameter(":MANAGER_ID",managerId)
            };

                    bool flag = DBHelper.ExecuteNonQuery(strSql, parameter);

                    // The cards are already stored at this point, but the request keeps FLAG='1',
                    // so the next run would generate cards for it again.
                    if (!flag)
                    {
                        WriteLog.AddErrorLog("CardMake", "入库成功，sql失败" );
                    }
                }
          
            }
            catch (Exception e)
            {
                // Catches anything not handled above, including conversion errors and bulk-copy
                // failures, and writes it to the log only.
                WriteLog.AddErrorLog("CardMake", e);
            }

        }
        #endregion

        #region 商户订单确认
        /// <summary>
        /// 商户订单确认
        /// </summary>
        public void wx_orderConfirm()
        {

            try
            {
                // Picks payments awaiting merchant confirmation (FLAGCONFIRMAGAIN='6') whose
                // FLAGPAYMENT contains "wx"; the other confirm method takes the "Alipay" rows.
                string strSql = string.Format(@"select ID,TRANSACTIONID,TRADENO_TIMESTAMP,FLAGPAYMENT,TRADENO,PAYTYPE  from DS_BILLPAYMENT  where FLAGCONFIRMAGAIN='6' and FLAGPAYMENT like '%wx%'");
                DataTable dtPayment = DBHelper.ExecuteSelectCommand(strSql);
                for (int i = 0; i < dtPayment.Rows.Count; i++)
                {
                    // Each payment has its own try, so a bad response or a conversion error skips
                    // only that payment and the loop goes on.
                    try
                    {
                        string transactionId = dtPayment.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeno = dtPayment.Rows[i]["TRADENO"].ToString();
                        string flagPayment = dtPayment.Rows[i]["FLAGPAYMENT"].ToString();
                        string payType = dtPayment.Rows[i]["PAYTYPE"].ToString();
                        string id = dtPayment.Rows[i]["ID"].ToString();
                        // The config is built from the row's FLAGPAYMENT value before the gateway
                        // query is made.
                        WxPayAPI.WxPayConfig wxPayConfig = new WxPayAPI.WxPayConfig(flagPayment);
                        DataTable dt = WxPayAPI.OrderQuery.Run(transactionId, "");
                        // An empty result table is recorded as the WeChat order not existing.
                        if (dt.Rows.Count > 0)
                        {
                            string returnCode = dt.Rows[0]["return_code"].ToString();
                            string resultCode = dt.Rows[0]["result_code"].ToString();
                            // return_code reports whether the call itself succeeded; result_code,
                            // read only after that, reports the business result.
                            if (returnCode == "SUCCESS")
                            {
                                if (resultCode == "SUCCESS")
                                {
                                    string dtNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    string outTradeNo = dt.Rows[0]["out_trade_no"].ToString();
                                    string totalFee = dt.Rows[0]["total_fee"].ToString();
                                    // Writes the raw total_fee to the WxPayAPI log as a trace of
                                    // each amount checked.
                                    WxPayAPI.Log.Error("wx_totalFee", totalFee);
                                    // Only PAY rows are checked against DS_ORDER; any other
                                    // PAYTYPE is confirmed on gateway success alone.
                                    if (payType == "PAY")
                                    {
                                        // Sums ALLPRICE over every order sharing the trade number,
                                        // since one payment can cover several orders.
                                        strSql = string.Format("select sum(ALLPRICE) from DS_ORDER where TRADENO='{0}'", tradeno);
                                        string allPrice = DBHelper.ExecuteScalar(strSql);
                                        // total_fee is in fen: "1250" / 100 = 12.50 must equal the
                                        // order sum exactly. On a mismatch the flag stays '6', so
                                        // the payment is checked again on the next run.
                                        if (Convert.ToDecimal(totalFee) / 100 != Convert.ToDecimal(allPrice))
                                        {
                                            // setError keys its one-per-day check on the
                                            // "wx_transactionId_" sign and the method name, so a
                                            // repeated mismatch is stored once per day.
                                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "订单金额与微信金额不符", "订单金额:" + allPrice + "---微信金额:" + totalFee);
                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：订单金额:" + allPrice + "---微信金额:" + totalFee);
                                        }
                                        else
                                        {
                                            // The gateway's out_trade_no is compared with the
                                            // payment row ID, not with TRADENO, although the
                                            // message prints TRADENO.
                                            if (outTradeNo != id)
                                            {
                                                setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "业务出错", "订单商户号:" + tradeno + "---微信商户号:" + outTradeNo);
                                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：订单商户号:" + tradeno + "---微信商户号:" + outTradeNo);
                                            }
                                            else
                                            {
                                                // Setting '1' drops the row out of the '6' filter
                                                // above; TIMEQUERY uses the database clock.
                                                strSql = "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO=:TRADENO and ID=:ID";
                                                OracleParameter[] parameter = new OracleParameter[]{
                                                    new OracleParameter(":TRADENO",tradeno),
                                                    new OracleParameter(":ID",id)
                                                };
                                                bool flag = DBHelper.ExecuteNonQuery(strSql, parameter);

                                                if (!flag)
                                                {
                                                    setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + strSql);
                                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + strSql);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Non-PAY payments get the same confirmation update
                                        // without the amount and order-number checks.
                                        strSql = "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO=:TRADENO and ID=:ID";
                                        OracleParameter[] parameter = new OracleParameter[]{
                                            new OracleParameter(":TRADENO",tradeno),
                                            new OracleParameter(":ID",id)
                                        };
                                        bool flag = DBHelper.ExecuteNonQuery(strSql, parameter);

                                        if (!flag)
                                        {
                                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + strSql);
                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + strSql);
                                        }
                                    }

                                }
                                else
                                {
                                    // The call reached WeChat but the business result failed;
                                    // err_code_des holds the reason.
                                    string errCodeDes = dt.Rows[0]["err_code_des"].ToString();
                                    setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "业务出错", errCodeDes);
                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：" + errCodeDes);
                                }

                            }
                            else
                            {
                                // The call itself failed; return_msg is logged and the payment
                                // stays at '6'.
                                string returnMsg = dt.Rows[0]["return_msg"].ToString();
                                setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "通信未成功", returnMsg);
                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "通信未成功：" + returnMsg);
                            }



                        }
                        else
                        {
                            // Logged with an empty detail; the row keeps its flag and is queried
                            // again next time.
                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "微信订单不存在", "");
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "微信订单不存在");
                        }
                    }
                    catch (Exception e)
                    {
                        // Per-payment catch: logs the exception and moves on to the next row.
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", e);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only when the initial select or the loop itself fails.
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", e);

            }
        }
        #endregion

        #region 商户订单确认
        /// <summary>
        /// 商户订单确认
        /// </summary>
        public void alipay_orderConfirm()
        {
            try
            {
                //查询DS_BillPayment表
                //查询需要商户订单确认的流水
                string strSql = string.Format(@"select ID,TRANSACTIONID,TRADENO_TIMESTAMP,FLAGPAYMENT,TRADENO,PAYTYPE from DS_BILLPAYMENT where FLAGCONFIRMAGAIN='6' and FLAGPAYMENT like '%Alipay%'");
                // Same selection as the WeChat job, except FLAGPAYMENT must contain "Alipay".
                DataTable dtPayment = DBHelper.ExecuteSelectCommand(strSql);
                for (int i = 0; i < dtPayment.Rows.Count; i++)
                {
                    try
                    {
                        //查看每一条流水，获取其交易号和流水号
                        string transactionId = dtPayment.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeno = dtPayment.Rows[i]["TRADENO"].ToString();
                        string flagPayment = dtPayment.Rows[i]["FLAGPAYMENT"].ToString();
                        string payType = dtPayment.Rows[i]["PAYTYPE"].ToString();
                        string id = dtPayment.Rows[i]["ID"].ToString();//商户交易号
                        // The config is built from the row's FLAGPAYMENT value before the gateway
                        // query is made.
                        AlipayAPI.AlipayConfig alipayConfig = new AlipayAPI.AlipayConfig(flagPayment);
                        // The query returns raw JSON; the result sits under
                        // "alipay_trade_query_response" and is read as a JObject.
                        string returnResult = AlipayAPI.AlipayApi.OrderQuery(transactionId, "");
                        JObject json = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(returnResult);
                        JObject query_response = (JObject)json["alipay_trade_query_response"];
                        string code = (query_response["code"]).ToString();
                        // "10000" is Alipay's success code; any other code goes to the error
                        // branch below.
                        if (code == "10000")
                        {
                            string dtNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            string outTradeNo = (query_response["out_trade_no"]).ToString();
                            // total_amount is already in yuan, so unlike the WeChat path it is
                            // compared with no scaling: "12.50" against 12.50.
                            string totalFee = (query_response["total_amount"]).ToString();
                            if (payType == "PAY")
                            {
                                strSql = string.Format("select sum(ALLPRICE) from DS_ORDER where TRADENO='{0}'", tradeno);
                                string allPrice = DBHelper.ExecuteScalar(strSql);
                                // An exact decimal comparison, so "12.5" and 12.50 match but 12.49
                                // does not.
                                if (Convert.ToDecimal(totalFee) != Convert.ToDecimal(allPrice))
                                {
                                    setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "订单金额与微信金额不符", "订单金额:" + allPrice + "---微信金额:" + totalFee);
                                    WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "业务出错：订单金额:" + allPrice + "---微信金额:" + totalFee);
                                }
                                else
                                {
                                    // As in the WeChat path, out_trade_no must equal the payment
                                    // row ID.
                                    if (outTradeNo != id)
                                    {
                                        setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "业务出错", "订单商户号:" + tradeno + "---微信商户号:" + outTradeNo);
                                        WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "业务出错：订单商户号:" + tradeno + "---微信商户号:" + outTradeNo);
                                    }
                                    else
                                    {
                                        // Confirmation moves the payment from '6' to '1' and
                                        // stamps TIMEQUERY.
                                        strSql = "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO=:TRADENO and ID=:ID";
                                        OracleParameter[] parameter = new OracleParameter[]{
                                            new OracleParameter(":TRADENO",tradeno),
                                            new OracleParameter(":ID",id)
                                        };
                                        bool flag = DBHelper.ExecuteNonQuery(strSql, parameter);

                                        if (!flag)
                                        {
                                            setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "sql出错", "sql:" + strSql);
                                            WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "sql出错：sql:" + strSql);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Non-PAY Alipay payments are confirmed as soon as the query
                                // succeeds.
                                strSql = "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO=:TRADENO and ID=:ID";
                                OracleParameter[] parameter = new OracleParameter[]{
                                    new OracleParameter(":TRADENO",tradeno),
                                    new OracleParameter(":ID",id)
                                };
                                bool flag = DBHelper.ExecuteNonQuery(strSql, parameter);

                                if (!flag)
                                {
                                    setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + strSql);
                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + strSql);
                                }
                            }

                        }
                        else
                        {
                            // The error branch reads msg, sub_code and sub_msg; if one of these
                            // keys is absent, ToString on the null token throws and the per-row
                            // catch logs it.
                            string errCodeDes = (query_response["msg"]).ToString();
                            string subCode = (query_response["sub_code"]).ToString();
                            string subMsg = (query_response["sub_msg"]).ToString();
                            setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", errCodeDes, subCode + ":" + subMsg);
                            WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "：" + errCodeDes + subCode + subMsg);
                        }
                    }
                    catch (Exception e)
                    {
                        // Per-payment catch, so one unreadable response does not stop the rest.
                        WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", e);
                    }
                }

            }
            catch (Exception e)
            {
                WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", e);

            }
        }
        #endregion

        #region 退款商户确认
        /// <summary>
        /// 商户退款确认
        /// </summary>
        public void wx_orderRefundConfirm()
        {
            // Declared outside the try so both catches can tag the error; the outer catch reports
            // the last row reached, or an empty id if the first select failed.
            string orderListId = string.Empty;
            try
            {
                // Pending refunds are rows with no REFUNDID yet, FLAGCONFIRM '0' or '2', and a
                // transaction id. A finished refund gets REFUNDID and FLAGCONFIRM '6' at the end
                // and drops out of this filter.
                string strSql = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE,TRADENO_REFUND,FLAGPAYMENT,ORDERLIST_ID,TRADENO,USER_ID,SHOP_ID,ORDER_ID from DS_BILLREFUND where REFUNDID is null and (FLAGCONFIRM='0' or FLAGCONFIRM='2') and TRANSACTIONID is not null");
                DataTable dtRefund = DBHelper.ExecuteSelectCommand(strSql);
                for (int i = 0; i < dtRefund.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dtRefund.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeno = dtRefund.Rows[i]["TRADENO"].ToString();
                        string tradenoRefund = dtRefund.Rows[i]["TRADENO_REFUND"].ToString();
                        string totalFee = dtRefund.Rows[i]["TOTALFEE"].ToString();
                        string refundFee = dtRefund.Rows[i]["REFUNDFEE"].ToString();
                        string flagPayment = dtRefund.Rows[i]["FLAGPAYMENT"].ToString();
                        string id = dtRefund.Rows[i]["ID"].ToString();
                        // The order-list id comes from TRADENO_REFUND and is used below as
                        // DS_ORDERLIST.ID.
                        orderListId = dtRefund.Rows[i]["TRADENO_REFUND"].ToString();
                        string userId = dtRefund.Rows[i]["USER_ID"].ToString();
                        string shopId = dtRefund.Rows[i]["SHOP_ID"].ToString();
                        string orderId = dtRefund.Rows[i]["ORDER_ID"].ToString();

                        // Collects every write for this refund, keyed by SQL text with its
                        // parameters, so they run together at the end; adding the same statement
                        // text twice would throw.
                        Dictionary<string, OracleParameter[]> insert = new Dictionary<string, OracleParameter[]>();
                        // Joins the order header with the order line for this id and shop; if
                        // nothing matches, Rows[0] below throws and the per-row catch records the
                        // refund as failed.
                        strSql = string.Format(@"select DS_ORDERLIST.SHANGPIN_NAME,DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,DS_ORDER.REFUNDFEEUNDER,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,TRANSPORTPRICE,SHANGPIN_PRICE,SHANGPIN_NUM,DS_ORDER.REFUNDFEE,DS_ORDER.FLAGORDER,DS_ORDER.FLAGCONFIRM,REFUNDTRANFEE,SHANGPIN_PRICE_SUPPLY,DS_ORDERLIST.REFUNDFEE_SUPPLY from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", orderListId, shopId);
                        DataTable dtOrder = DBHelper.ExecuteSelectCommand(strSql);

                        string refundNow = dtOrder.Rows[0]["REFUNDFEE"].ToString();
                        string allPrice = dtOrder.Rows[0]["ALLPRICE"].ToString();
                        string shangpinPrice = dtOrder.Rows[0]["SHANGPIN_PRICE"].ToString();
                        string shangpinNum = dtOrder.Rows[0]["SHANGPIN_NUM"].ToString();
                        string transportPrice = dtOrder.Rows[0]["TRANSPORTPRICE"].ToString();
                        string refundFeeUnder = dtOrder.Rows[0]["REFUNDFEEUNDER"].ToString();
                        string flagState = dtOrder.Rows[0]["FLAGSTATE"].ToString();

                        string beizhu = "退款" + dtOrder.Rows[0]["SHANGPIN_NAME"].ToString();

                        // The part of the refund above the goods value: refund 25, price 10,
                        // quantity 2 gives 5.
                        decimal leftFeeTemp = Convert.ToDecimal(refundFee) - Convert.ToDecimal(shangpinPrice) * Convert.ToInt32(shangpinNum);
                        string leftFee = leftFeeTemp.ToString();
                        string shangpinSupplyPrice = dtOrder.Rows[0]["SHANGPIN_PRICE_SUPPLY"].ToString();


                        // The supplier share is proportional to the refund: refund 15, supply
                        // price 6, price 10 gives 15 × 0.6 = 9.00. A zero price makes the decimal
                        // division throw.
                        decimal tempSupplyFee = Math.Round(Convert.ToDecimal(refundFee) * (Convert.ToDecimal(shangpinSupplyPrice) / Convert.ToDecimal(shangpinPrice)), 2);
                        string supplyRefundFee = tempSupplyFee.ToString("0.00");
                        // When the refund is more than the goods total, the whole supply cost is
                        // refunded plus the excess: 6 × 2 + (25 − 20) = 17.00.
                        if (Convert.ToDecimal(refundFee) > Convert.ToDecimal(shangpinPrice) * Convert.ToDecimal(shangpinNum))
                        {
                            //DS_ORDERLIST中的SHANGPIN_PRICE_SUPPLY是单个商品的分货金额，
                            //一个订单中可能有多个相同种类商品，需乘以商品数量。
                            decimal tempSupplyFeeTmp = Convert.ToDecimal(shangpinSupplyPrice) * Convert.ToDecimal(shangpinNum) + Convert.ToDecimal(refundFee) - Convert.ToDecimal(shangpinPrice) * Convert.ToDecimal(shangpinNum);
                            decimal supplyTemp = Math.Round(tempSupplyFeeTmp, 2);
                            supplyRefundFee = supplyTemp.ToString("0.00");

                        }




                        // Refuses the refund if the amounts already refunded plus REFUNDFEEUNDER
                        // exceed ALLPRICE, or if this refund exceeds goods plus transport; with
                        // goods 20 and transport 8 the cap is 28.
                        if (Convert.ToDecimal(refundNow) + Convert.ToDecimal(refundFeeUnder) > Convert.ToDecimal(allPrice) ||
                            Convert.ToDecimal(refundFee) > Convert.ToDecimal(shangpinPrice) * Convert.ToInt32(shangpinNum) + Convert.ToDecimal(transportPrice))
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款金额不能超过订单金额", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款金额不能超过订单金额----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "----------refundFee:" + refundFee + "-----allPrice:" + allPrice);
                            continue;
                        }
                        // FLAGSTATE '0' or '1' picks the newest DS_ORDERREFUND row with status '3'
                        // or '8'. rownum=1 is applied to the already-ordered subquery, so it
                        // returns the highest ID.
                        if (flagState == "0")
                        {
                            strSql = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='3' order by ID desc) where rownum=1");
                        }
                        else if (flagState == "1")
                        {
                            strSql = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='8' order by ID desc) where rownum=1");
                        }
                        else
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "该商品不能退款", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "该商品不能退款----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "----------refundFee:" + refundFee + "-----allPrice:" + allPrice);
                            continue;
                        }
                        // An empty result is normalised to "" instead of stopping the refund.
                        string shopUserId = DBHelper.ExecuteScalar(strSql);
                        if (string.IsNullOrEmpty(shopUserId))
                        {
                            shopUserId = "";
                        }

                        // The original payment must exist with both the same trade number and the
                        // same transaction id.
                        strSql = string.Format("select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and TRANSACTIONID='{1}'", tradeno, transactionId);
                        DataTable dt = DBHelper.ExecuteSelectCommand(strSql);
                        if (dt.Rows.Count <= 0)
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "订单标志错误", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "在付款表中没有该付款记录------transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }
                        string paymentId = dt.Rows[0]["ID"].ToString();
                        string refundFeeNow = dt.Rows[0]["REFUNDFEE"].ToString();
                        // The amount is checked against TOTALFEE from the refund row itself before
                        // any gateway call is made.
                        if (Convert.ToDecimal(refundFee) > Convert.ToDecimal(totalFee))
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "微信订单中退款金额超限", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "微信订单中退款金额超限----transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }
                        string refundNo = string.Empty;
                        string newTransactionId = string.Empty;
                        string nonRefundFee = string.Empty;
                        // The payment type is chosen by substring, tested in order: "wx", then
                        // "Alipay", then "Remainer".
                        if (flagPayment.Contains("wx"))
                        {
                            // Yuan become fen by truncation: 12.345 × 100 = 1234.5 is cast to
                            // 1234.
                            int intTotalFee = (int)(Convert.ToDecimal(totalFee) * 100);
                            string intStrTotalFee = intTotalFee.ToString();
                            int intRefundFee = (int)(Convert.ToDecimal(refundFee) * 100);
                            string intStrRefundFee = intRefundFee.ToString();
                            WxPayAPI.WxPayConfig wxPayConfig = new WxPayAPI.WxPayConfig(flagPayment);
                            // Passes the refund row ID together with the total and refund amounts
                            // in fen.
                            DataTable dt_order = WxPayAPI.Refund.Run(transactionId, "", id, intStrTotalFee, intStrRefundFee);
                            if (dt_order.Rows.Count > 0)
                            {
                                // A failed call leaves the row pending, so it is tried again on
                                // the next run.
                                if (dt_order.Rows[0]["return_code"].ToString() != "SUCCESS")
                                {
                                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + dt_order.Rows[0]["return_msg"].ToString());
                                    WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "--------" + dt_order.Rows[0]["return_msg"].ToString());
                                    continue;
                                }
                                else
                                {
                                    // The call reached WeChat but the refund was refused;
                                    // err_code_des holds the reason.
                                    if (dt_order.Rows[0]["result_code"].ToString() != "SUCCESS")
                                    {
                                        string errCodeDes = dt_order.Rows[0]["err_code_des"].ToString();
                                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + errCodeDes);
                                        WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + errCodeDes);
                                        continue;
                                    }
                                    else
                                    {
                                        // Reads refund_id and transaction_id from the response;
                                        // nonRefundFee is also given transaction_id.
                                        refundNo = dt_order.Rows[0]["refund_id"].ToString();
                                        newTransactionId = dt_order.Rows[0]["transaction_id"].ToString();
                                        nonRefundFee = dt_order.Rows[0]["transaction_id"].ToString();
                                        // If either value is empty the refund is skipped without
                                        // any writes and stays pending.
                                        if (refundNo == string.Empty || newTransactionId == string.Empty)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            //插入商户付款记录
                                            strSql = string.Format(@"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,SUPPLY_FEE,TIME_WRITE) select A.REMAINER,A.REMAINER,B.EARNING,B.EARNING{13},C.TOTAL_FEE,C.TOTAL_FEE-{0},max(cast(D.ID as decimal))+1,:PAY_NAME,'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{13}',SYSDATE from DS_USER A,BRANCH B,DS_PLATFORM_ACCOUNT C,DS_WARTER_PAY D where A.ID='{10}' and B.BRANCH_ID='{11}' and C.FLAG_PAYMENT='{12}' group by A.REMAINER,B.EARNING,C.TOTAL_FEE", refundFee, beizhu, userId, shopId, "-" + refundFee, orderId, id, flagPayment, "2", "用户退款", userId, shopId, flagPayment, "-" + supplyRefundFee);
                                            insert.Add(strSql, new OracleParameter[] { new OracleParameter(":PAY_NAME", beizhu) });
                                            // Takes the refunded amount off the platform account
                                            // for this payment type.
                                            strSql = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, refundFee);
                                            insert.Add(strSql, null);
                                        }

                                    }

                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            AlipayAPI.AlipayConfig alipayConfig = new AlipayAPI.AlipayConfig(flagPayment);
                            // Alipay receives the refund in yuan, without the conversion to fen.
                            string refundRespon = AlipayAPI.AlipayApi.OrderRefund(transactionId, "", id, refundFee);
                            JObject json = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(refundRespon);
                            JObject refund_response = (JObject)json["alipay_trade_refund_response"];
                            string returnCode = (refund_response["code"]).ToString();
                            // Any code other than "10000" logs msg, sub_code and sub_msg and
                            // leaves the row pending.
                            if (returnCode != "10000")
                            {
                                string subMsg = (refund_response["msg"]).ToString();
                                string subCode = (refund_response["sub_code"]).ToString();
                                string errCodeDes = (refund_response["sub_msg"]).ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + subMsg + "-" + subCode + "-" + errCodeDes);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + subMsg + "-" + subCode + "-" + errCodeDes);
                                continue;
                            }
                            else
                            {
                                // Both the refund number and the new transaction id are taken from
                                // trade_no.
                                refundNo = (refund_response["trade_no"]).ToString();
                                newTransactionId = (refund_response["trade_no"]).ToString();
                                if (refundNo == string.Empty || newTransactionId == string.Empty)
                                {
                                    // If trade_no is empty the refund is skipped without any
                                    // writes and stays pending.
                                    continue;
                                }
                                else
                                {
                                    //插入商户付款记录
                                    strSql = string.Format(@"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,SUPPLY_FEE,TIME_WRITE) select A.REMAINER,A.REMAINER,B.EARNING,B.EARNING{13},C.TOTAL_FEE,C.TOTAL_FEE-{0},max(cast(D.ID as decimal))+1,:PAY_NAME,'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{13}',SYSDATE from DS_USER A,BRANCH B,DS_PLATFORM_ACCOUNT C,DS_WARTER_PAY D where A.ID='{10}' and B.BRANCH_ID='{11}' and C.FLAG_PAYMENT='{12}' group by A.REMAINER,B.EARNING,C.TOTAL_FEE", refundFee, beizhu, userId, shopId, "-" + refundFee, orderId, id, flagPayment, "2", "用户退款", userId, shopId, flagPayment, "-" + supplyRefundFee);
                                    // Same ledger insert and platform-account update as the WeChat
                                    // branch.
                                    insert.Add(strSql, new OracleParameter[] { new OracleParameter(":PAY_NAME", beizhu) });
                                    strSql = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, refundFee);
                                    insert.Add(strSql, null);
                                }

                            }
                        }
                        else if (flagPayment.Contains("Remainer"))
                        {
                            // Balance refunds make no gateway call; the ledger row records the
                            // user's REMAINER rising by the refund and leaves out the
                            // platform-account columns.
                            strSql = string.Format(@"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,SUPPLY_FEE,TIME_WRITE) select A.REMAINER,A.REMAINER+{0},B.EARNING,B.EARNING{13},max(cast(D.ID as decimal))+1,:PAY_NAME,'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{13}',SYSDATE from DS_USER A,BRANCH B,DS_WARTER_PAY D  where A.ID='{10}' and B.BRANCH_ID='{11}'  group by A.REMAINER,B.EARNING", refundFee, beizhu, userId, shopId, "-" + refundFee, orderId, id, flagPayment, "2", "用户退款", userId, shopId, leftFee, "-" + supplyRefundFee);
                            insert.Add(strSql, new OracleParameter[] { new OracleParameter(":PAY_NAME", beizhu) });
                            // Credits the refund back to the user's balance.
                            strSql = string.Format(@"update DS_USER set REMAINER=REMAINER+{1} where ID='{0}' ", userId, refundFee);
                            insert.Add(strSql, null);
                        }
                        else
                        {
                            // Unknown payment types are logged and skipped before any write is
                            // collected.
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            continue;
                        }


                        // Writes the refund number and FLAGCONFIRM '6', which takes the row out of
                        // the pending selection.
                        strSql = string.Format(@"update DS_BILLREFUND set REFUNDID='{3}',FLAGCONFIRM='{4}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}' ", transactionId, tradeno, id, refundNo, "6");
                        insert.Add(strSql, null);

                        // Deducts the supplier share from the branch whose BRANCH_ID equals the
                        // shop id; the amount is a quoted literal that Oracle converts to a
                        // number.
                        strSql = string.Format(@"update BRANCH set EARNING=EARNING-'{1}' where BRANCH_ID='{0}'", shopId, supplyRefundFee);
                        insert.Add(strSql, null);


                        // Runs all collected statements; a result of zero or less counts as
                        // failure.
                        int num = DBHelper.ExecuteNonQueryNum(insert);

                        if (num <= 0)
                        {
                            // Retries once, because for gateway refunds the money has already been
                            // returned at this point.
                            num = DBHelper.ExecuteNonQueryNum(insert);


                            if (num <= 0)
                            {
                                // Joins the statements with ";" so the failed writes can be seen
                                // in the error record and handled manually.
                                string insertStr = string.Join(";", insert.Keys);
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款成功，sql运行失败", insertStr);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + insertStr);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Per-refund catch; the error is tagged with the current order-list id and
                        // the loop goes on.
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + e.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", e);
                    }


                }



            }
            catch (Exception e)
            {
                // Reached only when the initial select or the loop itself fails.
                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + e.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", e);

            }
        }
        #endregion
    }
}
