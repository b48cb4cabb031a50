/*
 * Settles refunds against the WeChat Pay and Alipay gateways in scheduled batch passes and records
 * each result in the order, order line, payment and refund tables. wx_orderRefundQueryConfirm
 * takes refund records awaiting confirmation and asks the gateway whether each refund went
 * through. It then adds the amount to the order, order line and payment totals.
 * wx_orderRefundConfirmALL sends a full refund for each flagged payment, writes a platform ledger
 * entry and marks every order under that trade number as refunded. wx_orderRefundClose finds
 * refund threads whose newest entry is older than ORDER_REFUND_DAY days and passes each to a close
 * routine chosen by its status.
 */
using FluentScheduler;
using Mydb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using AlipayAPI;
using WxPayAPI;

namespace DataRun
{
    public partial class WxPayManager
    {
        /// <summary>
        /// Confirms pending refunds one DS_BILLREFUND row at a time. A row that hits continue or
        /// throws keeps its FLAGCONFIRM and is read again on the next run, so a refund still being
        /// processed is polled until it settles.
        /// </summary>
        public void wx_orderRefundQueryConfirm()
        {
            // Declared outside the loop so the outer catch can tag its error with the last order
            // line reached; it is still empty if the first query fails.
            string ORDERLIST_ID = string.Empty;
            try
            {
                //查询待确认的退款记录
                string sql = string.Format(@"select ID,TRANSACTIONID,REFUNDID,TOTALFEE,REFUNDFEE,TRADENO_REFUND,FLAGPAYMENT,ORDERLIST_ID,TRADENO,USER_ID,SHOP_ID,ORDER_ID from DS_BILLREFUND where FLAGCONFIRM='6'"
                    );
                // FLAGCONFIRM '6' marks refunds waiting for confirmation; the DS_BILLREFUND update
                // near the end of the loop sets '1', which removes the row from this selection.
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string payTransactionId = dt.Rows[i]["TRANSACTIONID"].ToString();
                        string payTradeno = dt.Rows[i]["TRADENO"].ToString();
                        string billID = dt.Rows[i]["ID"].ToString();
                        string payTotalFee = dt.Rows[i]["TOTALFEE"].ToString();
                        string refundFee = dt.Rows[i]["REFUNDFEE"].ToString();
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        // Both billID and refundId come from the ID column. refundId is sent to
                        // the gateway as the merchant refund number, and billID selects the row to
                        // update.
                        string refundId = dt.Rows[i]["ID"].ToString();
                        //退款商品表ID
                        ORDERLIST_ID = dt.Rows[i]["ORDERLIST_ID"].ToString();
                        string userId = dt.Rows[i]["USER_ID"].ToString();
                        string shopId = dt.Rows[i]["SHOP_ID"].ToString();
                        string orderId = dt.Rows[i]["ORDER_ID"].ToString();
                        string FLAGORDERREFUND = "16";
                        string FLAGCONFIRM = "";
                        List<string> sqlList = new List<string>();
                        sql = string.Format(@"select A.USER_ID,A.SHOP_ID,A.REFUNDFEEUNDER,B.FLAGSTATE,B.ORDER_ID,A.FLAGPAYMENT,A.TRADENO,A.ALLPRICE,A.TRANSPORTPRICE,B.SHANGPIN_PRICE,B.SHANGPIN_NUM,A.REFUNDFEE,A.FLAGORDER,A.FLAGCONFIRM,B.SHANGPIN_PRICE_SUPPLY,A.GROUP_FLAG,A.GROUP_ORDER_ID from DS_ORDER A,DS_ORDERLIST B where A.ID=B.ORDER_ID and B.ID='{0}' and B.SHOP_ID='{1}'", ORDERLIST_ID, shopId);
                        DataTable temp_dt = DBHelper.ExecuteSelectCommand(sql);
                        // Rows[0] is read without a count check: if no order line matches
                        // ORDERLIST_ID and shopId, this throws, and the per-row catch logs it and
                        // moves to the next record.
                        string REFUNDFEE = temp_dt.Rows[0]["REFUNDFEE"].ToString();
                        string ALLPRICE = temp_dt.Rows[0]["ALLPRICE"].ToString();
                        string SHANGPIN_PRICE = temp_dt.Rows[0]["SHANGPIN_PRICE"].ToString();
                        string SHANGPIN_NUM = temp_dt.Rows[0]["SHANGPIN_NUM"].ToString();
                        string TRANSPORTPRICE = temp_dt.Rows[0]["TRANSPORTPRICE"].ToString();
                        string REFUNDFEEUNDER = temp_dt.Rows[0]["REFUNDFEEUNDER"].ToString();
                        //商品是否存在
                        string FLAGSTATE = temp_dt.Rows[0]["FLAGSTATE"].ToString();
                        string SHANGPIN_PRICE_SUPPLY = temp_dt.Rows[0]["SHANGPIN_PRICE_SUPPLY"].ToString();
                        string GROUP_FLAG = temp_dt.Rows[0]["GROUP_FLAG"].ToString();
                        //拼团订单id，为-1，则不属于拼团订单
                        string GROUP_ORDER_ID = temp_dt.Rows[0]["GROUP_ORDER_ID"].ToString();

                        //退款供货价
                        decimal tui = Math.Round((Convert.ToDecimal(refundFee) * (Convert.ToDecimal(SHANGPIN_PRICE_SUPPLY) / Convert.ToDecimal(SHANGPIN_PRICE))), 2);
                        // The supply-price refund scales the refund by the line's supply-to-sale
                        // price ratio, rounded to cents: refundFee 10, SHANGPIN_PRICE 20 and
                        // SHANGPIN_PRICE_SUPPLY 12 give 10 × 0.6 = 6.00. A zero SHANGPIN_PRICE
                        // throws DivideByZeroException, which the per-row catch handles.
                        string refundfee_supply = tui.ToString("0.00");
                        
                        //退款金额超出商品金额时，超出部分计入退款供货价
                        if (Convert.ToDecimal(refundFee) > (Convert.ToDecimal(SHANGPIN_PRICE) * Convert.ToDecimal(SHANGPIN_NUM)))
                        {
                            // When the refund is larger than the line's sale value, the supply
                            // refund becomes the full supply cost of the line plus everything
                            // beyond the sale value: price 10, supply 6, quantity 2 and refundFee
                            // 30 give 12 + 30 − 20 = 22.00.
                            decimal yu = (Convert.ToDecimal(SHANGPIN_PRICE_SUPPLY) * Convert.ToDecimal(SHANGPIN_NUM)) + Convert.ToDecimal(refundFee) - (Convert.ToDecimal(SHANGPIN_PRICE) * Convert.ToDecimal(SHANGPIN_NUM));
                            decimal fYU = Math.Round(yu, 2);
                            refundfee_supply = fYU.ToString("0.00");
                        }

                        // The order line's FLAGSTATE chooses the codes written later and the
                        // status used to find the buyer's request; only '0' and '1' may be
                        // refunded.
                        if (FLAGSTATE == "0")
                        {
                            // For state '0', the new DS_ORDERREFUND entry gets 16, the order
                            // line's FLAGSTATE becomes 6, and the latest request with
                            // FLAGORDERREFUND '3' is looked up.
                            FLAGORDERREFUND = "16";
                            FLAGCONFIRM = "6";
                            //判断是否有买家发起退款申请
                            sql =
                                string.Format(
                                    @"select * from (select SHOP_USERID,GROUP_REFUND_FLAG from DS_ORDERREFUND where ORDERLIST_ID='{0}' and FLAGORDERREFUND='3' order by ID desc) where rownum=1", ORDERLIST_ID);
                        }
                        else if (FLAGSTATE == "1")
                        {
                            // For state '1', the codes are 17 and 7, and the request is looked up
                            // with FLAGORDERREFUND '8'.
                            FLAGORDERREFUND = "17";
                            FLAGCONFIRM = "7";
                            sql =
                                string.Format(
                                    @"select * from (select SHOP_USERID,GROUP_REFUND_FLAG from DS_ORDERREFUND where ORDERLIST_ID='{0}' and FLAGORDERREFUND='8' order by ID desc) where rownum=1", ORDERLIST_ID);
                        }
                        else
                        {
                            // For any other state, the record is logged and skipped before any
                            // gateway call, and it stays at FLAGCONFIRM '6'.
                            setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "该商品不能退款", "orderListId" + ORDERLIST_ID + "-----userId：" + userId + "-----shopId：" + shopId);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "该商品不能退款----orderListId:" + ORDERLIST_ID + "-----userId:" + userId + "-----shopId:" + shopId + "----------refundFee:" + refundFee + "-----allPrice:" + ALLPRICE);
                            continue;
                        }
                        // The subquery orders by ID descending and keeps rownum 1, so only the
                        // newest matching request is read.
                        DataTable refund_dt = DBHelper.ExecuteSelectCommand(sql);
                        string shop_userid;
                        // Defaults to "1" when no matching request exists; otherwise the request's
                        // GROUP_REFUND_FLAG is copied into the new DS_ORDERREFUND entry.
                        string group_refund_flag = "1";
                        if (refund_dt != null && refund_dt.Rows.Count > 0)
                        {                            
                            shop_userid = refund_dt.Rows[0]["SHOP_USERID"].ToString();
                            group_refund_flag = refund_dt.Rows[0]["GROUP_REFUND_FLAG"].ToString();
                        }

                        //判断该交易号是否存在
                        sql = string.Format("select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and TRANSACTIONID='{1}'", payTradeno, payTransactionId);
                        // The payment must match on both TRADENO and TRANSACTIONID. Without it,
                        // the amounts cannot be checked and the record is skipped.
                        DataTable dtTrade = DBHelper.ExecuteSelectCommand(sql);
                        if (dtTrade.Rows.Count <= 0)
                        {
                            setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "订单标志错误", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "在付款表中没有该付款记录------transactionId:" + payTransactionId + "-----tradeno:" + payTradeno);
                            continue;
                        }
                        // payRefundFee is the amount already refunded on this payment before the
                        // current refund.
                        string payId = dtTrade.Rows[0]["ID"].ToString();
                        string payRefundFee = dtTrade.Rows[0]["REFUNDFEE"].ToString();
                        //判断这次退款金额是否超过付款总额
                        if (Convert.ToDecimal(refundFee) > Convert.ToDecimal(payTotalFee))
                        {
                            // The limit comes from TOTALFEE stored on the refund record, not from
                            // the payment row read just above.
                            setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "微信订单中退款金额超限", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "微信订单中退款金额超限----transactionId:" + payTransactionId + "-----tradeno:" + payTradeno);
                            continue;
                        }
                        //退款标志
                        string payFlagRefund = "2";
                        // Exact decimal equality decides full or partial: total 100, already
                        // refunded 70 and this refund 30 give "1" (fully refunded); a refund of 20
                        // leaves "2".
                        if (Convert.ToDecimal(refundFee) + Convert.ToDecimal(payRefundFee) == Convert.ToDecimal(payTotalFee))
                        {
                            payFlagRefund = "1";
                        }
                        string refundIdWx = string.Empty;
                        string transactionIdWx = string.Empty;
                        string refundRealFee = string.Empty;
                        string callUrl = string.Empty;

                        // The gateway is chosen by a substring of FLAGPAYMENT, and "wx" is tested
                        // first. A value containing neither skips the gateway query and goes
                        // straight to the amount checks and updates.
                        if (flagPayment.Contains("wx"))
                        {
                            //调用微信退款接口——退款查询
                            string refundIdOutside = dt.Rows[i]["REFUNDID"].ToString();
                            WxPayConfig wxPayConfig = new WxPayConfig(flagPayment);
                            // The query uses the stored gateway refund number, the local refund ID
                            // and both payment numbers. The returned table holds the response
                            // fields in its first row.
                            DataTable dtWxRefund = RefundQuery.Run(refundIdOutside, refundId, payTransactionId, payTradeno);
                            if (dtWxRefund.Rows.Count <= 0)
                            {
                                // An empty result is skipped without logging, so the record is
                                // queried again on the next run.
                                continue;
                            }
                            // return_code reports the call itself and result_code the business
                            // outcome; both must be SUCCESS before the refund fields are read.
                            if (dtWxRefund.Rows[0]["return_code"].ToString() != "SUCCESS")
                            {
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + dtWxRefund.Rows[0]["return_msg"].ToString());
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + ORDERLIST_ID + "--------" + dtWxRefund.Rows[0]["return_msg"].ToString());
                                continue;
                            }
                            if (dtWxRefund.Rows[0]["result_code"].ToString() != "SUCCESS")
                            {
                                string err_code_des = dtWxRefund.Rows[0]["err_code_des"].ToString();
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + err_code_des);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + ORDERLIST_ID + "------" + err_code_des);
                                continue;
                            }
                            // The _0 suffix selects the first refund entry in the query response.
                            refundIdWx = dtWxRefund.Rows[0]["refund_id_0"].ToString();
                            transactionIdWx = dtWxRefund.Rows[0]["transaction_id"].ToString();
                            //退款查询获取不到退款ID的两种情况
                            if (string.IsNullOrEmpty(refundIdWx) || string.IsNullOrEmpty(transactionIdWx))
                            {
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款查询失败", "退款查询失败：查询结果为空");
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款关闭：orderListId:" + ORDERLIST_ID);
                                continue;
                            }
                            refundRealFee = dtWxRefund.Rows[0]["refund_fee_0"].ToString();
                            // Only REFUNDCLOSE, CHANGE and PROCESSING stop here. PROCESSING skips
                            // without logging so the next run polls again. Any other status,
                            // including SUCCESS, continues to the amount checks and updates.
                            string refund_status = dtWxRefund.Rows[0]["refund_status_0"].ToString();
                            if (refund_status == "REFUNDCLOSE")
                            {
                                //REFUNDCLOSE—退款关闭
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款查询结果——退款关闭", "退款查询失败：退款关闭");
                                // The record stays at FLAGCONFIRM '6', so a closed refund is
                                // logged again on every run.
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款关闭：orderListId:" + ORDERLIST_ID);
                                continue;
                            }
                            else if (refund_status == "PROCESSING")
                            {
                                //后续再次轮询
                                continue;
                            }
                            else if (refund_status == "CHANGE")
                            {
                                //CHANGE—退款异常，退款到银行发现用户的卡作废或者冻结了，导致原路退款银行卡失败，可前往商户平台（pay.weixin.qq.com）-交易中心，手动处理此笔退款。$n为下标，从0开始编号
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款查询结果——退款异常", "退款查询失败：退款异常，退款到银行发现用户的卡作废或者冻结了，导致原路退款银行卡失败，可前往商户平台（pay.weixin.qq.com）-交易中心，手动处理此笔退款。$n为下标，从0开始编号");
                                // CHANGE means the refund back to the bank card failed and must be
                                // handled by hand on the merchant platform; the record is left
                                // unconfirmed.
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款异常，退款到银行发现用户的卡作废或者冻结了，导致原路退款银行卡失败，可前往商户平台（pay.weixin.qq.com）-交易中心，手动处理此笔退款。$n为下标，从0开始编号：orderListId:" + ORDERLIST_ID);
                                continue;
                            }
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            //调用支付宝退款接口——退款查询
                            AlipayConfig alipayConfig = new AlipayConfig(flagPayment);
                            // The Alipay query receives the transaction ID, an empty string and
                            // the local refund ID. Only the response code is checked below, so any
                            // success code leads to the updates.
                            string returnResult = AlipayApi.OrderRefundQuery(payTransactionId, "", refundId);

                            JObject jsonReturn = (JObject)JsonConvert.DeserializeObject(returnResult);
                            // Alipay wraps the payload under a key named after the called method;
                            // code "10000" is the gateway's success code.
                            JObject return_json = (JObject)jsonReturn["alipay_trade_fastpay_refund_query_response"];
                            string code = return_json["code"].ToString();
                            if (code != "10000")
                            {
                                // msg, sub_code and sub_msg are read for the log; if any of them
                                // is missing, the ToString call throws and the per-row catch
                                // records the failure instead.
                                string msg = return_json["msg"].ToString();
                                string sub_code = return_json["sub_code"].ToString();
                                string sub_msg = return_json["sub_msg"].ToString();
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款查询失败", "退款查询失败：" + msg + "-" + sub_code + "-" + sub_msg);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错：orderListId:" + ORDERLIST_ID + "------" + msg + "-" + sub_code + "-" + sub_msg);
                                continue;
                            }
                        }
                        //已退商品的商品金额+已退商品的运费 > 订单中商品金额之和 + 运费
                        //退款金额大于商品金额+运费
                        if (Convert.ToDecimal(REFUNDFEE) + Convert.ToDecimal(REFUNDFEEUNDER) > Convert.ToDecimal(ALLPRICE) || Convert.ToDecimal(refundFee) > (Convert.ToDecimal(SHANGPIN_PRICE) * Convert.ToInt32(SHANGPIN_NUM) + Convert.ToDecimal(TRANSPORTPRICE)))
                        {
                            // Reached when the order's refunded plus pending amounts exceed
                            // ALLPRICE, or when this refund exceeds the line's price × quantity
                            // plus the order's whole TRANSPORTPRICE. For example, price 10,
                            // quantity 2 and freight 5 allow up to 25. The record stays
                            // unconfirmed.
                            setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款金额不能超过订单金额", "orderListId" + ORDERLIST_ID + "-----userId：" + userId + "-----shopId：" + shopId);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款金额不能超过订单金额----orderListId:" + ORDERLIST_ID + "-----userId:" + userId + "-----shopId:" + shopId + "----------refundFee:" + refundFee + "-----allPrice:" + ALLPRICE);
                            continue;
                        }

                        //REFUNDFEE+REFUNDFEEUNDER 等于订单金额，表示订单中所有商品均已退款
                        if (Convert.ToDecimal(REFUNDFEE) + Convert.ToDecimal(REFUNDFEEUNDER) == Convert.ToDecimal(ALLPRICE))
                        {
                            //订单：FLAGREFUND='1'——所有商品已退
                            sql =
                            string.Format(
                                @"update DS_ORDER set FLAGREFUND='1',FLAGORDER='6',REFUNDFEE=REFUNDFEE+{3},REFUNDFEEUNDER=REFUNDFEEUNDER-{3},REFUNDFEE_SUPPLY=REFUNDFEE_SUPPLY+{4} where ID='{0}' and USER_ID='{1}' and SHOP_ID='{2}'",
                                orderId, userId, shopId, refundFee, refundfee_supply);
                            // Both branches move refundFee from REFUNDFEEUNDER to REFUNDFEE, so
                            // their sum does not change. ALLPRICE 100 with REFUNDFEE 60 and
                            // REFUNDFEEUNDER 40 counts as fully refunded, so FLAGORDER also
                            // becomes '6'.
                            sqlList.Add(sql);
                        }
                        else
                        {
                            //订单：FLAGREFUND='2'——部分退款（还有剩余商品金额未退）
                            sql =
                            string.Format(
                                @"update DS_ORDER set FLAGREFUND='2',REFUNDFEE=REFUNDFEE+{3},REFUNDFEEUNDER=REFUNDFEEUNDER-{3},REFUNDFEE_SUPPLY=REFUNDFEE_SUPPLY+{4} where ID='{0}' and USER_ID='{1}' and SHOP_ID='{2}'",
                                orderId, userId, shopId, refundFee, refundfee_supply);
                            // For a partial refund, FLAGORDER is left unchanged and only the
                            // amounts and FLAGREFUND '2' are written.
                            sqlList.Add(sql);
                        }
                        //付款记录：FLAGREFUND='2'——部分退款（还有剩余金额未退），FLAGREFUND='1'——全部退款
                        sql =
                            string.Format(
                                @"update DS_BILLPAYMENT set FLAGREFUND='{3}',REFUNDFEE=REFUNDFEE+{4} where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}'",
                                payTransactionId, payTradeno, payId, payFlagRefund, refundFee);
                        // The payment's REFUNDFEE accumulates across partial refunds, and this
                        // accumulated value feeds the full-or-partial test on later records of the
                        // same payment.
                        sqlList.Add(sql);

                        //更新退款记录表
                        sql =
                            string.Format(
                                @"update DS_BILLREFUND set FLAGCONFIRM='{3}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}'",
                                payTransactionId, payTradeno, billID, "1");
                        // Setting FLAGCONFIRM '1' takes the record out of the '6' selection at the
                        // top; without it, every run would add the same amounts again.
                        sqlList.Add(sql);

                        //添加订单退款记录
                        sql =
                                string.Format(
                                @"insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,GROUP_REFUND_FLAG,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}',SYSDATE from DS_ORDERREFUND",
                                    userId, shopId, ORDERLIST_ID, "系统已退款，如有疑问请联系客服", FLAGORDERREFUND, "2", group_refund_flag);
                        // The ID is max(ID)+1 computed inside the same statement. The 16 or 17
                        // code written here passes the filter in wx_orderRefundClose but falls to
                        // its default branch.
                        sqlList.Add(sql);
                        //订单商品退款成功更新
                        //修改FLAGSTATE(状态)，FLAGAFTER(退款退货流程状态)，TIMEEND(退款结束时间)，REFUNDFEE(退款金额)，
                        sql =
                           string.Format(
                                   @"update DS_ORDERLIST set FLAGSTATE='{2}',FLAGAFTER='4',REFUNDFEE=REFUNDFEE+{3},REFUNDFEE_SUPPLY=REFUNDFEE_SUPPLY+{4},TIMEEND=SYSDATE where ID='{0}' and SHOP_ID='{1}'",
                                   ORDERLIST_ID, shopId, FLAGCONFIRM, refundFee, refundfee_supply);
                        // The order line's FLAGSTATE takes the FLAGCONFIRM value chosen above (6
                        // or 7), and FLAGAFTER '4' ends its after-sale flow.
                        sqlList.Add(sql);

                        // All five statements go in one call. A non-positive count is retried once
                        // with the same list. By this point the gateway has already reported the
                        // refund, so a second failure logs the joined SQL for manual replay.
                        int num = DBHelper.ExecuteNonQueryNum(sqlList);
                        if (num <= 0)
                        {//sql运行失败
                            num = DBHelper.ExecuteNonQueryNum(sqlList);
                            if (num <= 0)
                            {//二次sql运行失败
                                string errorSql = string.Join(";", sqlList);
                                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款成功，sql运行失败", errorSql);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + errorSql);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per record, so one bad record does not stop the rest
                        // of the batch.
                        setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when the initial select fails. ORDERLIST_ID then holds whatever
                // the last processed row left in it.
                setError("DS", "ORDERLIST_ID_" + ORDERLIST_ID, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /// <summary>
        /// Refunds each flagged payment in full through its gateway, then writes the ledger entry
        /// and refund flags for the payment and every order under its trade number.
        /// </summary>
        public void wx_orderRefundConfirmALL()
        {
            // Kept outside the loop so both catch blocks can tag their errors with the payment
            // being processed.
            string payId = string.Empty;
            try
            {
                //查询待全额退款的付款记录
                string sql = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,TRADENO,USER_ID,FLAGPAYMENT,ORDER_ID  from DS_BILLPAYMENT where FLAGCONFIRM='2' and FLAGREFUND='0'"
                    );
                // Selects payments with FLAGCONFIRM '2' that have no refund yet (FLAGREFUND '0').
                // The update that sets FLAGREFUND '1' removes a payment from this set.
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        payId = dt.Rows[i]["ID"].ToString();
                        //总交易号
                        string payTransactionId = dt.Rows[i]["TRANSACTIONID"].ToString();
                        string payTradeno = dt.Rows[i]["TRADENO"].ToString();
                        string payTotalFee = dt.Rows[i]["TOTALFEE"].ToString();
                        // The refund amount equals the payment total, and this one value drives
                        // the gateway amount, the ledger entries and every refund field below.
                        string realFee = payTotalFee;
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string userId = dt.Rows[i]["USER_ID"].ToString();
                        string orderId = dt.Rows[i]["ORDER_ID"].ToString();
                        sql = string.Format("insert into DS_BILLREFUND (ID,TRANSACTIONID,TOTALFEE,REFUNDFEE,USER_ID,FLAGPAYMENT,TRADENO,TIMEREFUND) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}',SYSDATE from DS_BILLREFUND", payTransactionId, payTotalFee, realFee, userId, flagPayment, payTradeno);
                        string refundId = string.Empty;
                        // ExecuteNonQueryRefund fills refundId by reference. It is sent to the
                        // gateway as the merchant refund number and matched as ID by the
                        // DS_BILLREFUND update below. The row is inserted before the gateway call,
                        // so a payment skipped later keeps FLAGREFUND '0' and runs through this
                        // insert again next time.
                        DBHelper.ExecuteNonQueryRefund(sql, ref refundId);
                        List<string> sqlList = new List<string>();

                        string refundIdWx = string.Empty;
                        string transactionIdWx = string.Empty;

                        if (flagPayment.Contains("wx"))
                        {
                            //调用微信退款接口
                            WxPayConfig wxPayConfig = new WxPayConfig(flagPayment);
                            // WeChat takes amounts in fen, so yuan are multiplied by 100 and cast:
                            // 12.34 becomes 1234. The int cast drops any fraction below a fen, so
                            // 0.015 becomes 1.
                            DataTable refund_dt = Refund.Run(payTransactionId, "", refundId, (int)(Convert.ToDecimal(payTotalFee) * 100) + "", (int)(Convert.ToDecimal(realFee) * 100) + "");
                            if (refund_dt.Rows.Count <= 0)
                            {
                                // An empty response is skipped without logging, and the payment is
                                // retried on the next run.
                                continue;
                            }
                            if (refund_dt.Rows[0]["return_code"].ToString() != "SUCCESS")
                            {
                                setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + refund_dt.Rows[0]["return_msg"].ToString());
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：payId:" + payId + "--------" + refund_dt.Rows[0]["return_msg"].ToString());
                                continue;
                            }
                            if (refund_dt.Rows[0]["result_code"].ToString() != "SUCCESS")
                            {
                                string err_code_des = refund_dt.Rows[0]["err_code_des"].ToString();
                                setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + err_code_des);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：payId:" + payId + "------" + err_code_des);
                                continue;
                            }
                            // The refund call returns refund_id without the _0 suffix used by the
                            // query response.
                            refundIdWx = refund_dt.Rows[0]["refund_id"].ToString();
                            transactionIdWx = refund_dt.Rows[0]["transaction_id"].ToString();
                            if (string.IsNullOrEmpty(refundIdWx) || string.IsNullOrEmpty(transactionIdWx))
                            {
                                continue;
                            }
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            AlipayConfig alipayConfig = new AlipayConfig(flagPayment);
                            //调用支付宝退款接口
                            string returnResult = AlipayApi.OrderRefund(payTransactionId, "", refundId, realFee);

                            JObject jsonReturn = (JObject)JsonConvert.DeserializeObject(returnResult);
                            JObject return_json = (JObject)jsonReturn["alipay_trade_refund_response"];
                            string code = return_json["code"].ToString();
                            if (code != "10000")
                            {
                                string msg = return_json["msg"].ToString();
                                string sub_code = return_json["sub_code"].ToString();
                                string sub_msg = return_json["sub_msg"].ToString();
                                setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + msg + "-" + sub_code + "-" + sub_msg);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：payId:" + payId + "------" + msg + "-" + sub_code + "-" + sub_msg);
                                continue;
                            }
                            // The Alipay response supplies only trade_no here, so it fills both
                            // the refund number and the transaction number.
                            refundIdWx = return_json["trade_no"].ToString();
                            transactionIdWx = return_json["trade_no"].ToString();
                            if (string.IsNullOrEmpty(refundIdWx) || string.IsNullOrEmpty(transactionIdWx))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Any FLAGPAYMENT that contains neither gateway marker is logged and
                            // skipped after the refund row was inserted.
                            setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            continue;
                        }
                        //插入平台财务记录
                        sql = string.Format(@"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,PAYMENT_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,SUPPLY_FEE,TIME_WRITE) select A.REMAINER,A.REMAINER,0,0,C.TOTAL_FEE,C.TOTAL_FEE-{0},max(cast(D.ID as decimal))+1,'{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}','{13}',SYSDATE from DS_USER A,DS_PLATFORM_ACCOUNT C,DS_WARTER_PAY D where A.ID='{11}' and C.FLAG_PAYMENT='{12}' group by A.REMAINER,C.TOTAL_FEE", realFee, "付款与订单金额不一致退款记录", userId, "0", "-" + realFee, "0", payTransactionId, refundId, flagPayment, "2", "用户退款", userId, flagPayment, "-" + realFee);
                        // The ledger row keeps the user's REMAINER unchanged as both its before
                        // and after values, and records the platform balance for this payment
                        // channel as EARNING_BEFORE and that balance minus realFee as EARNING. FEE
                        // and SUPPLY_FEE are negative, SHOP_ID and ORDER_ID are "0", and the ID is
                        // the numeric maximum of existing IDs plus one.
                        sqlList.Add(sql);
                        sql = string.Format("update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, realFee);
                        // Queued after the ledger insert, which reads TOTAL_FEE. With TOTAL_FEE
                        // 1000 and realFee 50, the ledger records 1000 → 950 and this update sets
                        // 950.
                        sqlList.Add(sql);

                        // Stores the gateway's refund number and confirms the row that
                        // ExecuteNonQueryRefund created, matched by refundId.
                        sql = string.Format("update DS_BILLREFUND set REFUNDID='{3}',FLAGCONFIRM='{4}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}' ", payTransactionId, payTradeno, refundId, refundIdWx, "1");
                        sqlList.Add(sql);

                        //付款记录：FLAGREFUND='1'——全部退款
                        sql = string.Format("update DS_BILLPAYMENT set FLAGREFUND='1',REFUNDFEE={1} where ID='{0}'", payId, realFee);
                        // REFUNDFEE is set to realFee rather than added to, and FLAGREFUND '1'
                        // takes the payment out of the selection at the top.
                        sqlList.Add(sql);

                        // Every order sharing the trade number is marked, since one payment can
                        // cover several orders.
                        sql = string.Format("update DS_ORDER set FLAGORDER='6',REFUNDTRANFEE='{1}' where TRADENO='{0}'", payTradeno, realFee);
                        sqlList.Add(sql);

                        sql = string.Format("select WM_CONCAT(ID) from DS_ORDER where TRADENO='{0}'", payTradeno);
                        // WM_CONCAT runs at once, outside the batch, and returns the order IDs as
                        // one comma-separated string that is spliced unquoted into the IN list
                        // below.
                        string orderIds = DBHelper.ExecuteScalar(sql);
                        sql = string.Format("update DS_ORDERLIST set FLAGSTATE='6' where ORDER_ID in ({0})", orderIds);
                        sqlList.Add(sql);

                        // Same single retry as in the confirm pass; the gateway refund has already
                        // been sent, so a second failure logs the SQL for manual handling.
                        int num = DBHelper.ExecuteNonQueryNum(sqlList);
                        if (num <= 0)
                        {//sql运行失败
                            num = DBHelper.ExecuteNonQueryNum(sqlList);
                            if (num <= 0)
                            {//二次sql运行失败
                                string errorSql = string.Join(";", sqlList);
                                setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款成功，sql运行失败", errorSql);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + errorSql);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                setError("DS", "PAYMENT_ID_" + payId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }
        //定时器——退款时间超过设定天数，自动关闭该退款单
        public void wx_orderRefundClose()
        {
            try
            {
                // The cutoff is now minus ORDER_REFUND_DAY days, formatted to match the to_date
                // mask in the query. With a value of 7, entries written 7 or more days ago
                // qualify.
                string timeRefund = DateTime.Now.AddDays(-(ORDER_REFUND_DAY)).ToString("yyyy-MM-dd HH:mm:ss");
                //查询退款时间超时的退款单
                string sql = string.Format(@"select USER_ID,SHOP_ID,a.ORDERLIST_ID,FLAGORDERREFUND,REFUNFLAG,REFUNDFEE,FLAGSHOW from DS_ORDERREFUND a,(select ORDERLIST_ID,max(id) as id  from DS_ORDERREFUND group by ORDERLIST_ID) b  where a.ID<>0 and a.id=b.id and a.TIMEWRITE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and FLAGORDERREFUND not in ('3','4','6','8','12','13','14','15')", timeRefund);
                // The derived table keeps only the highest ID per ORDERLIST_ID, so each order line
                // is judged by its newest entry. Threads whose newest code is in the excluded list
                // are left alone.
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                string flagOrderRefund = string.Empty;
                string refundReason = string.Empty;
                string userId = string.Empty;
                string shopId = string.Empty;
                string orderlistId = string.Empty;
                List<string> sqlList = new List<string>();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Each row's values overwrite these variables declared outside the loop; only
                    // the status, user, shop and order line reach the close calls.
                    flagOrderRefund = dt.Rows[i]["FLAGORDERREFUND"].ToString();
                    userId = dt.Rows[i]["USER_ID"].ToString();
                    shopId = dt.Rows[i]["SHOP_ID"].ToString();
                    orderlistId = dt.Rows[i]["ORDERLIST_ID"].ToString();
                    // Codes 0, 1 and 7 go to wx_orderRefund, and 2, 5, 9, 10 and 11 go to
                    // wx_orderRefundCloseSystem; each receives its own code as the last argument.
                    switch (flagOrderRefund)
                    {
                        case "0":
                            //调用退款关闭
                            wx_orderRefund(orderlistId, userId, shopId, "0");
                            break;
                        case "1":
                            //调用退款关闭
                            wx_orderRefund(orderlistId, userId, shopId, "1");
                            break;
                        case "7":
                            //调用买家撤销申请他的退款关闭
                            wx_orderRefund(orderlistId, userId, shopId, "7");
                            break;
                        case "2":
                            //调用退款拒绝关闭
                            wx_orderRefundCloseSystem(orderlistId, userId, shopId, "2");
                            break;
                        case "5":
                            //调用退款拒绝关闭
                            wx_orderRefundCloseSystem(orderlistId, userId, shopId, "5");
                            break;
                        case "9":
                            //调用退款拒绝关闭
                            wx_orderRefundCloseSystem(orderlistId, userId, shopId, "9");
                            break;
                        case "10":
                            //调用退款拒绝关闭
                            wx_orderRefundCloseSystem(orderlistId, userId, shopId, "10");
                            break;
                        case "11":
                            //调用退款拒绝关闭
                            wx_orderRefundCloseSystem(orderlistId, userId, shopId, "11");
                            break;
                        // Codes not listed, such as the 16 and 17 written by the confirm pass,
                        // fall here and are left unchanged.
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The loop has no try block of its own, so an exception from any close call ends
                // the whole pass; the remaining rows wait for the next run.
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundClose", ex);
            }
        }
    }
}
