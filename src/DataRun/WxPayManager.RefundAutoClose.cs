/*
 * Two private routines of WxPayManager act on one order line whose newest DS_ORDERREFUND record is
 * at least ORDER_REFUND_DAY days old. wx_orderRefund approves a pending refund or return: it
 * restocks the product, writes a DS_BILLREFUND record and adds a new refund-flow record.
 * wx_orderRefundCloseSystem closes an exchange or return request by setting a final line state.
 * Both read the order/order-line join, check that the latest flow flag equals the caller's
 * flagReund, then send a list of SQL statements to DBHelper.ExecuteNonQueryNum. Every early exit
 * is logged through setError and WriteLog.AddErrorLog, and exceptions are caught and logged, not
 * rethrown.
 */
using Mydb;
using System;
using System.Collections.Generic;

namespace DataRun
{
    public partial class WxPayManager
    {
        /// <summary>
        /// Doubles each single quote so the value can be placed inside a '...' SQL literal, for
        /// example O'Neil becomes O''Neil. A null input returns null, which string.Format renders
        /// as an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        //退款申请-----自动后台处理订单
        private void wx_orderRefund(string orderListId, string userId, string shopId, string flagReund)
		{
			string strSqlCommand = string.Empty;
			try
            {
                // Joins the order header to this one order line. It filters by both line ID and
                // shop ID, so a line belonging to another shop returns no row. Only the first row
                // is read below.
                strSqlCommand = string.Format("select DS_ORDERLIST.SHANGPIN_ID,DS_ORDER.REFUNDFEEUNDER,DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,TRANSPORTPRICE,SHANGPIN_PRICE,SHANGPIN_NUM,DS_ORDER.REFUNDFEE,DS_ORDER.FLAGORDER,DS_ORDER.FLAGCONFIRM,GUIGE_RELATION_ID from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", SqlText(orderListId), SqlText(shopId));
                System.Data.DataTable dt = DBHelper.ExecuteSelectCommand(strSqlCommand);
                // If no line matches this ID and shop, the method logs the call's parameters and
                // stops before any update.
                if (dt.Rows.Count <= 0)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "参数错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "参数错误----" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                // FLAGORDER "5" and, next, "0" block automatic refunds; the error texts label them
                // as cancelled and unpaid orders.
                if (dt.Rows[0]["FLAGORDER"].ToString() == "5")
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "订单标志（---已取消订单-）错误，无法自动退款", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！---已取消订单-" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                if (dt.Rows[0]["FLAGORDER"].ToString() == "0")
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "订单标志（---未付款订单-）错误，无法自动退款", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！--未付款订单--" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                // FLAGCONFIRM "2" also blocks the refund; its error text labels it as an order
                // whose received amount does not match.
                if (dt.Rows[0]["FLAGCONFIRM"].ToString() == "2")
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "订单标志（---到款金额不一致订单-）错误，无法自动退款", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！--到款金额不一致订单--" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                // Every column is read as a string and converted only where it is compared. A
                // DBNull becomes an empty string, and Convert.ToDecimal then throws into the catch
                // block.
                string shangpinId = dt.Rows[0]["SHANGPIN_ID"].ToString();
                string flagState = dt.Rows[0]["FLAGSTATE"].ToString();
                string orderId = dt.Rows[0]["ORDER_ID"].ToString();
                string flagPayment = dt.Rows[0]["FLAGPAYMENT"].ToString();
                string tradeno = dt.Rows[0]["TRADENO"].ToString();
                string allPrice = dt.Rows[0]["ALLPRICE"].ToString();
                string refundFee = dt.Rows[0]["REFUNDFEE"].ToString();
                string shangpinPrice = dt.Rows[0]["SHANGPIN_PRICE"].ToString();
                string shangpinNum = dt.Rows[0]["SHANGPIN_NUM"].ToString();
                string transportPrice = dt.Rows[0]["TRANSPORTPRICE"].ToString();
                string refundCanZero = dt.Rows[0]["REFUNDFEEUNDER"].ToString();
                string guigerelationid = dt.Rows[0]["GUIGE_RELATION_ID"].ToString();
                // Takes only the newest refund-flow row, meaning the highest ID, through an
                // ordered subquery limited by ROWNUM=1. If the line has no flow row at all,
                // Rows[0] throws and the catch block logs it.
                strSqlCommand = string.Format("select * from(select FLAGORDERREFUND,TIMEWRITE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' order by ID desc) where ROWNUM=1", SqlText(orderListId), SqlText(shopId));
                dt = DBHelper.ExecuteSelectCommand(strSqlCommand);
                string refundLateFlag = dt.Rows[0]["FLAGORDERREFUND"].ToString();
                string timeWrite = dt.Rows[0]["TIMEWRITE"].ToString();
                // The caller's flagReund must still equal the latest flag. A request whose flag
                // changed after it was selected is skipped.
                if (refundLateFlag != flagReund)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款表中订单标志错误，无法自动退款", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund+"-----refundLateFlag:"+refundLateFlag);
                    return;
                }
                // Processing continues only once TIMEWRITE plus ORDER_REFUND_DAY days is not after
                // now. For example, with 7 days a record written at noon on the 1st qualifies from
                // noon on the 8th. Convert.ToDateTime parses the string with the current culture.
                DateTime d = Convert.ToDateTime(timeWrite);
                if (d.AddDays(ORDER_REFUND_DAY) > DateTime.Now)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款表中订单自动关闭时间错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品未达到自动关闭阶段----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundLateFlag:" + refundLateFlag);
                    return;
                }
                string reContent = string.Empty;
                string reFlag = string.Empty;
                // For line state "0", flagReund must be "0", and the refund row is looked up with
                // REFUNFLAG "0". For state "1", flagReund may be "7" or "1", and REFUNFLAG "1" is
                // used. Any other state stops. reContent becomes the note on the new flow record.
                if (flagState=="0")
                {
                    if (flagReund != "0")
                    {
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "没有申请退款-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                     reContent="店铺未及时处理退款申请，退款申请自动通过，我们将在5个工作日内退款";
                     reFlag = "0";
                }
                else if (flagState == "1")
                {
                    if (flagReund != "7" && flagReund != "1")
                    {
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "没有申请退货-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                    reContent = "店铺未及时处理退货申请，退货申请自动通过，我们将在5个工作日内退款";
                    reFlag = "1";
                }
                else
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "没有申请退款退货-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                // Reads the amount from the newest refund row with the chosen REFUNFLAG.
                // ExecuteScalar returns it as a string, and it is converted to decimal in the
                // checks that follow.
                strSqlCommand = string.Format("select * from (select REFUNDFEE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' and REFUNFLAG='{2}' order by ID desc) where ROWNUM=1", SqlText(orderListId), SqlText(shopId),reFlag);
                string refundFeeWx = Mydb.DBHelper.ExecuteScalar(strSqlCommand);
                var commandList = new List<String>();
                // Two caps are applied. The order's REFUNDFEE plus REFUNDFEEUNDER must not exceed
                // ALLPRICE. The requested amount must not exceed unit price times quantity plus
                // transport, so price 20, quantity 3 and transport 5 allow at most 65, and 66 is
                // rejected.
                if (Convert.ToDecimal(refundFee)+Convert.ToDecimal(refundCanZero) > Convert.ToDecimal(allPrice) || Convert.ToDecimal(refundFeeWx) > Convert.ToDecimal(shangpinPrice) * Convert.ToInt32(shangpinNum) + Convert.ToDecimal(transportPrice))
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款金额不能超过订单金额", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "退款金额不能超过订单金额----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeWx + "-----allPrice:" + allPrice);
                    return;
                }
                //金额核实
                strSqlCommand = string.Format("select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and FLAGCONFIRM='1' and FLAGCONFIRMAGAIN='1'", SqlText(tradeno));
                dt = DBHelper.ExecuteSelectCommand(strSqlCommand);
                if (dt.Rows.Count <= 0)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "在付款表中没有该付款记录", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "在付款表中没有该付款记录----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeWx + "-----allPrice:" + allPrice);
                    return;
                }
                string paymentId = dt.Rows[0]["ID"].ToString();
                string totalFee = dt.Rows[0]["TOTALFEE"].ToString();
                string refundFeePay = dt.Rows[0]["REFUNDFEE"].ToString();
                // TOTALFEE from this payment row is the next cap on the requested amount. The
                // transaction ID and total are copied into the refund bill record.
                string transactionid = dt.Rows[0]["TRANSACTIONID"].ToString();
                //退款金额不能大于付款表中微信该交易记录的支付额
                if (Convert.ToDecimal(refundFeeWx) > Convert.ToDecimal(totalFee))
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "微信订单中退款金额超限", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "微信订单中退款金额超限----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeWx + "-----totalFee:" + totalFee);
                    return;
                }
                //加库存
                strSqlCommand = string.Format("update DS_SHANGPIN set KUCUN=KUCUN+{1},SOLDNUM=SOLDNUM-{1} where ID='{0}'", SqlText(shangpinId), shangpinNum);
                commandList.Add(strSqlCommand);
                //添加本地退款交易记录（编辑退款交易）
                strSqlCommand = string.Format("insert into DS_BILLREFUND (ID,REFUNDFEE,ORDER_ID,TRADENO_REFUND,ORDERLIST_ID,SHOP_ID,USER_ID,FLAGPAYMENT,TRANSACTIONID,TRADENO,TOTALFEE,TIMEREFUND) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}',SYSDATE from DS_BILLREFUND", SqlText(refundFeeWx), SqlText(orderId), SqlText(orderListId), SqlText(orderListId), SqlText(shopId), SqlText(userId), SqlText(flagPayment), SqlText(transactionid), SqlText(tradeno), SqlText(totalFee));
                commandList.Add(strSqlCommand);
                //添加退款记录
                strSqlCommand = string.Format("insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,MANAGER_ID,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}',SYSDATE from DS_ORDERREFUND", SqlText(userId), SqlText(shopId), SqlText(orderListId), reContent, "15", "2", "1");
                commandList.Add(strSqlCommand);
                //添加评论信息
                strSqlCommand = string.Format("select count(1) from DS_EVALUATE where ORDER_ID='{0}' and SHANGPIN_ID='{1}'", SqlText(orderId), SqlText(shangpinId));
                string numId = Mydb.DBHelper.ExecuteScalar(strSqlCommand);
                if (numId == "0")
                {
                    strSqlCommand = string.Format("insert into DS_EVALUATE (ID,USER_ID,SHANGPIN_ID,TIMECREATE,FLAG,ORDER_ID,SHOP_ID,GUIGE_RELATION_ID) select max(ID)+1,'{0}','{1}',SYSDATE,'{2}','{3}','{4}','{5}' from DS_EVALUATE", SqlText(userId), SqlText(shangpinId), "0", SqlText(orderId), SqlText(shopId), SqlText(guigerelationid));
                    commandList.Add(strSqlCommand);
                }
                // All queued statements run in one call. A result of zero or less triggers one
                // retry with the same list, and a second failure logs the full SQL so it can be
                // run by hand.
                int intCount = Mydb.DBHelper.ExecuteNonQueryNum(commandList);
                if (intCount <= 0)
                {
                    //请求运行数据库
                    intCount = Mydb.DBHelper.ExecuteNonQueryNum(commandList);
                    if (intCount <= 0)
                    {
                        string strTempSql = string.Empty;
                        var nb = 0;
                        // Concatenates the statements with a ';' after each one, including the
                        // last, for the error log.
                        while (nb < commandList.Count)
                        {
                            strTempSql += commandList[nb] + ";";
                            nb++;
                        }
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefund", "退款成功，sql运行失败", strTempSql);
                        WriteLog.AddErrorLog("wx_orderRefund", "退款成功，sql运行失败，请及时处理：" + strTempSql);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including failed conversions or a missing row, is logged and
                // swallowed, and the void method returns normally.
                WriteLog.AddErrorLog("wx_orderRefund", ex);
            }
        }

        /// <summary>
        /// 自动关闭退款超时退款请求
        /// </summary>
        /// <param name="orderListId">订单主键ID</param>
        /// <param name="userId">用户ID</param>
        /// <param name="shopId">店铺ID</param>
        /// <param name="flagReund">退款流程表标志</param>
        private void wx_orderRefundCloseSystem(string orderListId, string userId, string shopId,  string flagReund)
        {
            try
            {
                string strSqlCommand = string.Empty;
                // Same join as the refund path, but only FLAGSTATE is read from this result
                // afterwards.
                strSqlCommand = string.Format("select DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,SHANGPIN_PRICE,SHANGPIN_NUM from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", SqlText(orderListId), SqlText(shopId));
                System.Data.DataTable dt = DBHelper.ExecuteSelectCommand(strSqlCommand);
                if (dt.Rows.Count <= 0)
                {
                    // A missing line for this shop is logged and ends the call with no changes.
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "在退款表中没有该付款记录", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "没有该用户该店铺的记录----" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                //判断该请求是否出错
                strSqlCommand = string.Format("select * from(select FLAGORDERREFUND,TIMEWRITE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' order by ID desc) where ROWNUM=1", SqlText(orderListId), SqlText(shopId));
                System.Data.DataTable dt1 = DBHelper.ExecuteSelectCommand(strSqlCommand);
                // Skips the request if its flow flag has moved on since the caller read it.
                if (dt1.Rows[0]["FLAGORDERREFUND"].ToString() != flagReund)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                // Same waiting rule as the refund path: TIMEWRITE plus ORDER_REFUND_DAY days must
                // not be later than now.
                DateTime d = Convert.ToDateTime(dt1.Rows[0]["TIMEWRITE"]);
                if (d.AddDays(ORDER_REFUND_DAY) > DateTime.Now)
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "退款表中订单自动关闭时间错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品未达到自动关闭阶段----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                // The initial "0" is never written, because every path that reaches the update
                // assigns a new state.
                string flagOrderList = "0";
                string finalMsg = string.Empty;
                // When the line state is "2", flagReund "2", "9" and "10" close the line with
                // state "11", and "11" ends it with state "8". Any other flag stops.
                if (dt.Rows[0]["FLAGSTATE"].ToString() == "2")
                {
                    flagOrderList = "11";
                    if (flagReund == "2")
                    {
                        finalMsg = "店铺未及时处理换货请求，如果不满意商品可以申请退货，申请关闭";
                    }
                    else if (flagReund == "9")
                    {
                        finalMsg = "买家未及时处理换货请求，申请关闭";
                    }
                    else if (flagReund == "10")
                    {
                        finalMsg = "店铺未及时处理换货请求，如果不满意商品可以重新申请退货，申请关闭";
                    }
                    else if (flagReund == "11")
                    {
                        finalMsg = "买家未及时处理换货请求，申请成功";
                        flagOrderList = "8";
                    }
                    else
                    {
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                }
                else if (dt.Rows[0]["FLAGSTATE"].ToString() == "1")
                {
                    // When the line state is "1", only flagReund "5" is accepted, and it sets the
                    // line state to "10".
                    if (flagReund != "5")
                    {
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                    flagOrderList = "10";
                    finalMsg = "用户未及时处理退货申请，系统关闭请求，退货失败";
                }
                else
                {
                    setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId+"-----userId：" + userId+"-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId +"------flagReund:" + flagReund + "-----");
                    return;
                }
                var commandList = new List<String>();
                //修改购物状态（结束）
                strSqlCommand = string.Format("update DS_ORDERLIST set FLAGSTATE='{2}',TIMEEND=SYSDATE where ID='{0}' and SHOP_ID='{1}'", SqlText(orderListId), SqlText(shopId), flagOrderList);
                commandList.Add(strSqlCommand);
                //添加退款记录
                strSqlCommand = string.Format("insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,MANAGER_ID,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}',SYSDATE from DS_ORDERREFUND", SqlText(userId), SqlText(shopId), SqlText(orderListId), finalMsg, "15", "2", "1");
                commandList.Add(strSqlCommand);
                //请求运行数据库
                int intCount = Mydb.DBHelper.ExecuteNonQueryNum(commandList);
                if (intCount <= 0)
                {
                    intCount = Mydb.DBHelper.ExecuteNonQueryNum(commandList);
                    if (intCount <= 0)
                    {
                        string strTempSql = string.Join(";", commandList);
                        setError("DS","ORDERLIST_ID_"+orderListId, "wx_orderRefundCloseSystem", "自动关闭退款流程，sql运行失败", strTempSql);
                        WriteLog.AddErrorLog("wx_orderRefund", "系统自动关闭申请出错，sql运行失败，请及时处理：" + strTempSql);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged under the refund routine's name and not rethrown, so the
                // caller gets no failure signal.
                WriteLog.AddErrorLog("wx_orderRefund", ex);
            }
        }
    }
}
