/*
 * Runs two batch jobs over shop orders. For each order it builds that order's database changes as
 * a list of SQL statements and runs them through one DBHelper.ExecuteNonQueryNum call; a result of
 * zero or less is logged and recorded with setError. wx_orderShopEarning takes orders past the
 * after-sale stage whose shop credit is still pending and credits the shop's withdrawable cash.
 * For four payment flags it also pays a share commission, either up the buyer's ID-prefix chain
 * (using getParentId, GetCalculate and GetLevel against DS_SHARE_METHOD rows loaded once per run)
 * or to a group-buy leader. Order_UserConfirm completes shipped orders older than a configured
 * number of days once their carrier records are signed, queuing a pending review row per item, and
 * each order runs in its own try block so an exception drops only that order.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Mydb;
using System.Linq;

namespace DataRun
{
    /// <summary>
    /// 微信支付类
    /// </summary>
    public partial class WxPayManager
    {
        /// <summary>
        /// Picks orders with FLAGAFTER '4' and FLAGSHOP '0'. Each order's FLAGSHOP '1' update is
        /// queued in the same list as its credits, so an order the loop abandons before the list
        /// runs keeps FLAGSHOP '0' and is selected again next run.
        /// </summary>
        public void wx_orderShopEarning()
        {
            try
            {
                string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
              
                string sqlStr = "select ID,SHOP_ID,USER_ID,ALLPRICE,REFUNDFEE,FLAGPAYMENT,TRANSPORTPRICE,REFUNDTRANFEE,IS_SHARE,SUPPLY_PRICE,REFUNDFEE_SUPPLY,METHOD_ID,GROUP_FLAG,TIMEPAYMENT,GROUP_USER_ID,GROUP_ORDER_ID from DS_ORDER where FLAGAFTER ='4' and FLAGSHOP='0' order by ID";
                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStr);
                // With no pending orders, neither the share methods nor the group data are loaded.
                if (dtOrder.Rows.Count <= 0)
                {
                    return;
                }

                // Loaded once and filtered in memory for every chain member: by METHOD_ID and
                // METHOD_LEVEL for the commission rate, and by METHOD_VALID=1 for the level
                // thresholds.
                sqlStr = "select METHOD_NAME,METHOD_VALUE,METHOD_TYPE,METHOD_ID,METHOD_VALID,METHOD_PCERNT,METHOD_LEVEL from DS_SHARE_METHOD";
                DataTable dtMethod = DBHelper.ExecuteSelectCommand(sqlStr);

                // These working variables live across iterations. Each one the loop reads is
                // assigned from the current order before use.
                string userId = string.Empty;
                string shopId = string.Empty;
                string orderId = string.Empty;
                string isShare = string.Empty;
                string flagPayment = string.Empty;
                decimal moneyAll = 0M;
                decimal moneyEarning = 0M;
                decimal moneyWXFee = 0M;
                string parentId = string.Empty;
                decimal allPrice = 0M;
                string MethodId = string.Empty;
                string GROUP_FLAG = string.Empty;
                string GROUP_USER_ID = string.Empty;

                DataView dv = dtOrder.DefaultView;
                // Group-buy orders (GROUP_FLAG 2) are split out so their group records and item
                // rows come from one IN query each.
                dv.RowFilter = "GROUP_FLAG=2";
                DataTable dtGrop = dv.ToTable();

                // These stay empty, with no columns, when there are no group-buy orders; only the
                // GROUP_FLAG 2 branch reads them.
                DataTable dtGropStari = new DataTable();
                DataTable dtGropStariDetail = new DataTable();
                //团购状态
                if (dtGrop.Rows.Count > 0)
                {
                    //获取进行中团购信息
                    object[] groupOrderIdSelect = dtGrop.Select().Select(c => c["GROUP_ORDER_ID"]).ToArray();
                    string groupOrderIdList = string.Join(",", groupOrderIdSelect);
                    // IDs are joined unquoted, e.g. GROUP_ORDER_ID values 15 and 22 give "in
                    // (15,22)".
                    sqlStr = string.Format("select RETURN_MONEY,GROUP_ORDER_ID from DS_GROUP_ORDER where GROUP_ORDER_ID in ({0})", groupOrderIdList);
                    dtGropStari = DBHelper.ExecuteSelectCommand(sqlStr);

                    //获取进行中团购详情
                    object[] groupOrderDetailSelect = dtGrop.Select().Select(c => c["ID"]).ToArray();
                    groupOrderIdList = string.Join(",", groupOrderDetailSelect);
                    // Item rows are keyed by ORDER_ID; the group branch later reads the quantity
                    // from the first matching row only.
                    sqlStr = string.Format("select SHANGPIN_NUM,ORDER_ID,FLAGSTATE from DS_ORDERLIST where ORDER_ID in ({0})", groupOrderIdList);
                    dtGropStariDetail = DBHelper.ExecuteSelectCommand(sqlStr);
                }

                List<string> lstBuilder = new List<string>();
                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    try
                    {
                        GROUP_USER_ID = dtOrder.Rows[i]["GROUP_USER_ID"].ToString();//团长Id
                        GROUP_FLAG = dtOrder.Rows[i]["GROUP_FLAG"].ToString();//是否团购：1普通分享，2团购分享
                        shopId = dtOrder.Rows[i]["SHOP_ID"].ToString();
                        orderId = dtOrder.Rows[i]["ID"].ToString();
                        userId = dtOrder.Rows[i]["USER_ID"].ToString();
                        flagPayment = dtOrder.Rows[i]["FLAGPAYMENT"].ToString();
                        // Net freight: TRANSPORTPRICE minus REFUNDTRANFEE.
                        moneyWXFee = Convert.ToDecimal(dtOrder.Rows[i]["TRANSPORTPRICE"]) - Convert.ToDecimal(dtOrder.Rows[i]["REFUNDTRANFEE"]);
                        MethodId = dtOrder.Rows[i]["METHOD_ID"].ToString();
                        isShare = dtOrder.Rows[i]["IS_SHARE"].ToString();
                        // Until the share branches redefine them, moneyEarning is the net paid
                        // amount (ALLPRICE minus REFUNDFEE) and moneyAll is the net supply amount
                        // (SUPPLY_PRICE minus REFUNDFEE_SUPPLY).
                        moneyEarning = Convert.ToDecimal(dtOrder.Rows[i]["ALLPRICE"]) - Convert.ToDecimal(dtOrder.Rows[i]["REFUNDFEE"]);
                        moneyAll = Convert.ToDecimal(dtOrder.Rows[i]["SUPPLY_PRICE"]) - Convert.ToDecimal(dtOrder.Rows[i]["REFUNDFEE_SUPPLY"]);
                        // A fresh list per order, so one order's statements never run with
                        // another's.
                        lstBuilder = new List<string>();

                        // Marks the shop credit as done. When the net paid amount is zero or less,
                        // this is the only statement run for the order.
                        sqlStr = string.Format("update DS_ORDER set FLAGSHOP='1',TIMEAFTER=SYSDATE where ID='{0}'", orderId);
                        lstBuilder.Add(sqlStr);//订单状态

                        if (moneyEarning > 0)
                        {
                            // Writes a cash ledger row holding the branch's EARNINGCASH before and
                            // after adding the net supply amount. Placeholder {4} serves both as
                            // the SHOP_ID value and as the BRANCH_ID filter, and IS_CHANGE is '2'.
                            // The insert reads BRANCH before the update queued next, so its after
                            // column equals the updated balance only if the list runs in order.
                            sqlStr = "insert into DS_WARTER_SHOP (EARNING_CASH_BEFORE,EARNING_CASH,FEE,CASH_FEE,USER_ID,SHOP_ID,ORDER_ID,IS_CHANGE,BEIZHU,TIMEWRTE)"
                                              + "select C.EARNINGCASH,EARNINGCASH+{0},'{1}','{2}','{3}','{4}','{5}','{6}','{7}',SYSDATE from BRANCH C where C.BRANCH_ID='{4}'";
                            sqlStr = string.Format(sqlStr, moneyAll, moneyAll, moneyAll, userId, shopId, orderId, "2", "订单已过售后期，可提现金额增加");
                            lstBuilder.Add(sqlStr);

                            // Credits the same net supply amount, e.g. supply 60 with 5 refunded
                            // adds 55 to EARNINGCASH.
                            sqlStr = string.Format("update BRANCH set EARNINGCASH=EARNINGCASH+{1} where BRANCH_ID='{0}'", shopId, moneyAll);
                            lstBuilder.Add(sqlStr);

                            #region 个人分享
                            // Commissions apply only to these four payment flags; any other
                            // payment gets only the shop credit.
                            if (flagPayment == "DS_wxxcx_jzt" || flagPayment == "DS_wxxcx" || flagPayment == "DS_wxapp" || flagPayment == "DS_AlipayApp")
                            {
                                if (GROUP_FLAG == "1")
                                {
                                    string timePay = Convert.ToDateTime(dtOrder.Rows[i]["TIMEPAYMENT"]).ToString("yyyy-MM-dd HH:mm:ss");
                                    // The chain is root-first: the fixed root ID, then prefixes of
                                    // the buyer's ID.
                                    parentId = getParentId(userId, isShare);
                                    StringBuilder shareMoneyUser = new StringBuilder();
                                    // Quotes every ID for the IN list, e.g. 10000000,10000001
                                    // becomes '10000000','10000001'.
                                    parentId = "'" + parentId.Replace(",", "','") + "'";
                                    sqlStr = string.Format("select SHARE_MONEY_SALE,SHARE_MONEY_EARNING,ID,IS_SHARE,SHARE_MONEY_LEVEL_HOST,IS_LEVEL,SHARE_MONEY_LEVEL from DS_USER where ID in ({0})", parentId);
                                    DataTable dtshareUser = DBHelper.ExecuteSelectCommand(sqlStr);

                                    // Removes the quotes again to get the chain IDs in root-first
                                    // order.
                                    string[] strIds = parentId.Replace("'", "").Split(',');
                                    decimal moneyAllSum = 0M;
                                    decimal moneyAllLower = 0M;
                                    decimal moneyEarningLower = 0M;
                                    decimal moneyAllNo = 0M;
                                    decimal moneyEarningNo = 0M;
                                    bool skipOrder = false;
                                    // Redefines the amounts for commission use. With ALLPRICE 100,
                                    // supply 60, freight 10 and no refunds: allPrice is 100,
                                    // moneyEarning becomes the margin 100 - 60 = 40, and moneyAll
                                    // becomes the sale net of freight 100 - 10 = 90.
                                    allPrice = moneyEarning;
                                    moneyEarning = moneyEarning - moneyAll;
                                    moneyAll = allPrice - moneyWXFee;
                                    // Walks from the deepest ID toward the root, so lower members
                                    // are paid first. moneyAllSum always holds the total already
                                    // paid below the current member.
                                    for (int j = strIds.Length - 1; j >= 0; j--)
                                    {
                                        string id = strIds[j];
                                        DataRow[] drshare = dtshareUser.Select(string.Format("ID='{0}'", id));
                                        // A chain member with no DS_USER row aborts the whole
                                        // order, including its shop credit and FLAGSHOP update.
                                        if (drshare.Length <= 0)
                                        {
                                            WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "订单健康大使人不存在");
                                            skipOrder = true;
                                            break;
                                        }
                                        string levelHost = drshare[0]["SHARE_MONEY_LEVEL_HOST"].ToString();//当前等级
                                        string isLevel = drshare[0]["IS_LEVEL"].ToString();//是否手动升降级
                                        string levelType = drshare[0]["SHARE_MONEY_LEVEL"].ToString();//当前等级
                                        decimal allM = Convert.ToDecimal(drshare[0]["SHARE_MONEY_SALE"]);
                                        decimal earningM = Convert.ToDecimal(drshare[0]["SHARE_MONEY_EARNING"]);
                                        // For the buyer, the order row's IS_SHARE stays in force;
                                        // for an ancestor, that member's own IS_SHARE decides
                                        // whether they are paid.
                                        if (id != userId)
                                        {
                                            isShare = drshare[0]["IS_SHARE"].ToString();
                                        }

                                        // Finds the rate for the member's stored level under the
                                        // order's share method. No match aborts the order, as a
                                        // missing user does.
                                        drshare = dtMethod.Select(string.Format("METHOD_ID='{0}' and METHOD_LEVEL='{1}'", MethodId, levelHost), " METHOD_VALUE desc");
                                        if (drshare.Length <= 0)
                                        {
                                            WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "订单健康大使计算方法有误");
                                            skipOrder = true;
                                            break;
                                        }
                                        string methodType = drshare[0]["METHOD_TYPE"].ToString();
                                        decimal moneyLast = 0M;
                                        // METHOD_TYPE '1' pays a percentage of the sale net of
                                        // freight; any other type pays a percentage of the margin.
                                        // Subtracting moneyAllSum makes the rate differential: at
                                        // 90, a lower member at 5% gets 4.50, and the next member
                                        // up at 8% gets 7.20 - 4.50 = 2.70.
                                        if (methodType == "1")
                                        {
                                            moneyLast = GetCalculate(drshare, levelHost, moneyAll) - moneyAllSum;
                                        }
                                        else
                                        {
                                            moneyLast = GetCalculate(drshare, levelHost, moneyEarning) - moneyAllSum;
                                        }
                                        // A member whose rate yields less than lower members
                                        // already received gets zero, not a negative amount.
                                        if (moneyLast < 0)
                                        {
                                            moneyLast = 0;
                                        }

                                        // Level thresholds come from every valid method row,
                                        // largest METHOD_VALUE first, whatever the order's
                                        // METHOD_ID.
                                        drshare = dtMethod.Select("METHOD_VALID=1", " METHOD_VALUE desc");
                                        if (drshare.Length <= 0)
                                        {
                                            WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "订单健康大使计算方法有误");
                                            skipOrder = true;
                                            break;
                                        }
                                        string levelTypeOne = string.Empty;
                                        // The member's sales total including this order picks the
                                        // computed level. If no threshold matches, levelTypeOne
                                        // stays empty: with IS_LEVEL '0' the empty values are
                                        // adopted, and otherwise Convert.ToInt32 throws and the
                                        // per-order catch drops the order.
                                        string levelNameOne = GetLevel(drshare, allM + moneyAll, earningM + moneyEarning, ref levelTypeOne);
                                        // Members with IS_LEVEL '0' follow the computed level up
                                        // or down; others only move up, e.g. stored level 3 with
                                        // computed level 2 stays at 3.
                                        if (isLevel == "0" || (Convert.ToInt32(levelTypeOne) > Convert.ToInt32(levelHost)))
                                        {
                                            levelType = levelNameOne;
                                            levelHost = levelTypeOne;
                                        }

                                        //计入自己的分享金额和销售金额
                                        decimal moneyShareSelf = 0M;
                                        decimal moneyEarningSelf = 0M;
                                        // Only the buyer's own row receives the self sale and self
                                        // earning amounts.
                                        if (id == userId)
                                        {
                                            moneyShareSelf = moneyAll;
                                            moneyEarningSelf = moneyEarning;
                                        }
                                        // IS_SHARE 1, 4, 5 or 6 makes the member eligible: the
                                        // commission adds to moneyAllSum, and their totals, level
                                        // and SHARE_MONEY are updated. Any other value only
                                        // records the amounts in the SELF_SALE and SELF_EARNING
                                        // columns and pays nothing, so the next member up receives
                                        // the full difference.
                                        if (isShare == "1" || isShare == "4" || isShare == "5" || isShare == "6")
                                        {
                                            moneyAllSum = moneyAllSum + moneyLast;
                                            sqlStr = @"update DS_USER set SHARE_MONEY_EARNING=SHARE_MONEY_EARNING+{1},
                                                                             SHARE_MONEY_SALE=SHARE_MONEY_SALE+{2},
                                                                             SHARE_MONEY_LEVEL='{3}',
                                                                             SHARE_MONEY=SHARE_MONEY+{4},
                                                                             SHARE_MONEY_SALE_SELF=SHARE_MONEY_SALE_SELF+{5},
                                                                             SHARE_MONEY_EARNING_SELF=SHARE_MONEY_EARNING_SELF+{6},
                                                                             SHARE_MONEY_LEVEL_HOST={7},
                                                                             SHARE_MONEY_SALE_LOWER=SHARE_MONEY_SALE_LOWER+{8},
                                                                             SHARE_MONEY_SALE_NO=SHARE_MONEY_SALE_NO+{9},             
                                                                             SHARE_MONEY_EARNING_LOWER=SHARE_MONEY_EARNING_LOWER+{10},            
                                                                             SHARE_MONEY_EARNING_NO=SHARE_MONEY_EARNING_NO+{11}   
                                                                             where ID='{0}'";
                                            // The Lower and No amounts were set in the previous,
                                            // lower member's iteration; for the first member
                                            // processed they are zero.
                                            sqlStr = string.Format(sqlStr, id, moneyEarning, moneyAll, levelType, moneyLast, moneyShareSelf, moneyEarningSelf, levelHost, moneyAllLower, moneyAllNo, moneyEarningLower, moneyEarningNo);
                                            lstBuilder.Add(sqlStr);
                                            // Each entry is
                                            // "|id,commission,method,sale,earning,level", where
                                            // sale and earning are the totals read before this
                                            // order's update.
                                            shareMoneyUser.Append("|" + id + "," + moneyLast + "," + MethodId + "," + allM + "," + earningM + "," + levelHost);
                                        }
                                        else
                                        {
                                            //记录无效金额
                                            sqlStr = @"update DS_USER set SHARE_MONEY_SELF_SALE=SHARE_MONEY_SELF_SALE+{1},
                                                                             SHARE_MONEY_SELF_EARNING=SHARE_MONEY_SELF_EARNING+{2}
                                                                             where ID='{0}'";
                                            sqlStr = string.Format(sqlStr, id, moneyAll, moneyEarning);
                                            lstBuilder.Add(sqlStr);
                                        }
                                        // Sets what the next member up records. If the buyer is
                                        // non-sharing (IS_SHARE 0, 2 or 3), the parent books the
                                        // order under the _NO columns. Otherwise, and after every
                                        // non-buyer member, the order goes under the _LOWER
                                        // columns.
                                        if (id == userId)
                                        {
                                            if (isShare == "0" || isShare == "2" || isShare == "3")
                                            {
                                                moneyAllLower = 0;
                                                moneyEarningLower = 0;
                                                moneyAllNo = moneyAll;
                                                moneyEarningNo = moneyEarning;
                                                continue;
                                            }
                                        }
                                        moneyAllLower = moneyAll;
                                        moneyEarningLower = moneyEarning;
                                        moneyAllNo = 0;
                                        moneyEarningNo = 0;
                                    }
                                    // An abort inside the chain discards everything queued for
                                    // this order, because the batch call is never reached.
                                    if (skipOrder)
                                    {
                                        continue;
                                    }

                                    //添加分润日志
                                    sqlStr = @"insert into DS_SHARE_PERFORMANCE (SHARE_MONEY,USER_ID,FLAG_PAYMENT,FLAG_PAYMENT_NAME,FLAG_TYPE,PAY_ID,IS_SHARE,ORDER_ID,SHARE_MONEY_SALE,SHARE_MONEY_EARNING,SHARE_MONEY_USER,TIME_PAY,TIME_WRITE) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',to_date('{11}','YYYY-MM-DD HH24:MI:SS'),SYSDATE)";
                                    // Logs the total commission paid (moneyAllSum) for the buyer,
                                    // with FLAG_TYPE '2' and the order ID as both PAY_ID and
                                    // ORDER_ID. isShare now holds the value of the last member
                                    // processed, the root, unless the root is the buyer.
                                    sqlStr = string.Format(sqlStr, moneyAllSum, userId, flagPayment, "购买商品", "2", orderId, isShare, orderId, moneyAll, moneyEarning, shareMoneyUser.ToString(), timePay);
                                    lstBuilder.Add(sqlStr);
                                }
                            }
                            #endregion

                            #region 团购分享
                            // Checks the same four payment flags in a separate branch.
                            if (flagPayment == "DS_wxxcx_jzt" || flagPayment == "DS_wxxcx" || flagPayment == "DS_wxapp" || flagPayment == "DS_AlipayApp")
                            {
                                if (GROUP_FLAG == "2")
                                {
                                    // Same redefinition as the chain branch. GROUP_FLAG cannot be
                                    // both 1 and 2, so it happens once per order.
                                    allPrice = moneyEarning;
                                    moneyEarning = moneyEarning - moneyAll;
                                    moneyAll = allPrice - moneyWXFee;
                                    string groupOrderId = dtOrder.Rows[i]["GROUP_ORDER_ID"].ToString();
                                    // A missing item row skips the whole order, leaving it pending
                                    // for the next run.
                                    DataRow[] drG = dtGropStariDetail.Select(string.Format("ORDER_ID={0}", orderId));
                                    if (drG.Length <= 0)
                                    {
                                        WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "团购订单计算收益出错了，groupOrderId:" + groupOrderId);
                                        continue;
                                    }
                                    decimal shangPinNum = Convert.ToDecimal(drG[0]["SHANGPIN_NUM"]);

                                    // The leader lookup uses a bind parameter. Rows[0] throws when
                                    // the leader has no DS_USER row, and the per-order catch logs
                                    // it.
                                    sqlStr = @"select SHARE_MONEY_SALE,SHARE_MONEY_EARNING,ID,IS_SHARE,SHARE_MONEY_LEVEL_HOST,IS_LEVEL,SHARE_MONEY_LEVEL from DS_USER where ID =:ID";
                                    Oracle.DataAccess.Client.OracleParameter[] parameter = new Oracle.DataAccess.Client.OracleParameter[]{
                                        new Oracle.DataAccess.Client.OracleParameter(":ID",GROUP_USER_ID)
                                    };
                                    DataTable dtshareUser = DBHelper.ExecuteSelectCommand(sqlStr, parameter);
                                    string levelHost = dtshareUser.Rows[0]["SHARE_MONEY_LEVEL_HOST"].ToString();//当前等级
                                    decimal allM = Convert.ToDecimal(dtshareUser.Rows[0]["SHARE_MONEY_SALE"]);
                                    decimal earningM = Convert.ToDecimal(dtshareUser.Rows[0]["SHARE_MONEY_EARNING"]);
                                    drG = dtGropStari.Select(string.Format("GROUP_ORDER_ID={0}", groupOrderId));
                                    if (drG.Length <= 0)
                                    {
                                        WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "团购订单计算收益出错了，groupOrderId:" + groupOrderId);
                                        continue;
                                    }
                                    decimal returnMoney = Convert.ToDecimal(drG[0]["RETURN_MONEY"]);
                                    // The leader's reward is RETURN_MONEY per item times the
                                    // quantity, rounded to two decimals through a "0.00" string
                                    // round-trip, e.g. 2.50 × 3 = 7.50.
                                    decimal moneyLast = Convert.ToDecimal((returnMoney * shangPinNum).ToString("0.00"));
                                    string timePaySub = Convert.ToDateTime(dtOrder.Rows[i]["TIMEPAYMENT"]).ToString("yyyy-MM-dd HH:mm:ss");
                                    // Only SHARE_MONEY is credited here; the leader's sales,
                                    // earnings and level stay as they are.
                                    sqlStr = @"update DS_USER set SHARE_MONEY=SHARE_MONEY+{1} where ID='{0}'";
                                    sqlStr = string.Format(sqlStr, GROUP_USER_ID, moneyLast);
                                    lstBuilder.Add(sqlStr);

                                    StringBuilder shareGroupMoneyUser = new StringBuilder();
                                    shareGroupMoneyUser.Append("|" + GROUP_USER_ID + "," + moneyLast + "," + MethodId + "," + allM + "," + earningM + "," + levelHost);

                                    //订单团购商品增加分享收益配置
                                    sqlStr = @"insert into DS_SHARE_PERFORMANCE (SHARE_MONEY,USER_ID,FLAG_PAYMENT,FLAG_PAYMENT_NAME,FLAG_TYPE,PAY_ID,IS_SHARE,ORDER_ID,SHARE_MONEY_SALE,SHARE_MONEY_EARNING,SHARE_MONEY_USER,TIME_PAY,TIME_WRITE) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',to_date('{11}','YYYY-MM-DD HH24:MI:SS'),SYSDATE)";
                                    // Logs the leader's reward against the buyer's order in the
                                    // same format as the chain log, with a single share-list
                                    // entry.
                                    sqlStr = string.Format(sqlStr, moneyLast, userId, flagPayment, "团购商品", "2", orderId, isShare, orderId, moneyAll, moneyEarning, shareGroupMoneyUser.ToString(), timePaySub);
                                    lstBuilder.Add(sqlStr);
                                }

                            }

                            #endregion

                        }

                        // Runs every statement queued for this order in one call, and records them
                        // all joined by ';' when the result is zero or less.
                        int result = DBHelper.ExecuteNonQueryNum(lstBuilder);
                        if (result <= 0)
                        {
                            string str = String.Join(";", lstBuilder);
                            setError("DS", "ORDER" + orderId, "wx_orderShopEarning", "店铺可提现金额失败", str);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "sql语句出错-----sqlStr:" + str);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Failures are caught per order, so one bad row does not stop the rest.
                        WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the initial queries, which end the run.
                WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", ex);
            }
        }
        /// <summary>
        ///获取上级用户ID，并确认排序
        /// </summary>
        private string getParentId(string userId, string isShare)
        {
            // Builds the chain from ID prefixes: the fixed root '10000000', then the first 8, 12,
            // 16… characters of userId while they fit. E.g. '100000011234' gives
            // '10000000,10000001,100000011234'. The buyer's own ID comes last only when its length
            // is 8 plus a multiple of 4, and an ID shorter than 8 gives just the root.
            StringBuilder sb = new StringBuilder();
            sb.Append("10000000");
            int len = userId.Length;
            if (userId != "10000000")
            {

                for (int i = 8; i <= len; i = i + 4)
                {
                    sb.Append("," + userId.Substring(0, i));
                }
            }
            return sb.ToString();
        }
        //未确定收货的订单---自动确认收货
        public void Order_UserConfirm()
        {
            try
            {

                // AOTU_DATE is a day count; a non-numeric value makes Convert.ToInt32 throw, and
                // the outer catch ends the run.
                string sqlStr = "select AOTU_DATE from DS_PARAM_DATE_AUTO_CONFIRM where FLAG=1";
                string day = DBHelper.ExecuteScalar(sqlStr);
                // The cutoff is computed once and reused in all three queries, e.g. a value of 7
                // means shipped at least seven days before now.
                string dayT = DateTime.Now.AddDays(-Convert.ToInt32(day)).ToString("yyyy-MM-dd HH:mm:ss");
                sqlStr = string.Format("select ID,USER_ID,SHOP_ID  from DS_ORDER where FLAGORDER='2' and TIMEFAHUO<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", dayT);
                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                string orderId = string.Empty;
                string userId = string.Empty;
                List<string> lstBuilder = new List<string>();
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    builder.Append(dt.Rows[i]["ID"].ToString() + ",");
                }
                string orderIDs = builder.ToString().TrimEnd(',');
                // Returns when no shipped order is past the cutoff. The later queries repeat the
                // same filter as a subquery instead of using this list.
                if (string.IsNullOrEmpty(orderIDs))
                {
                    return;
                }
                // Loads item rows for every candidate order once; each order filters them in
                // memory.
                sqlStr = string.Format("select SHANGPIN_ID,ORDER_ID,FLAGSTATE,SHANGPIN_NUM,GUIGE_RELATION_ID from DS_ORDERLIST where ORDER_ID in (select ID from DS_ORDER where FLAGORDER='2' and TIMEFAHUO<=to_date('{0}','YYYY-MM-DD HH24:MI:SS'))", dayT);
                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStr);

                string flagState = string.Empty;
                bool flag = true;
                StringBuilder sb = new StringBuilder();
                string shoppingId = string.Empty;
                string shopId = string.Empty;
                string methodId = string.Empty;
                // Only carrier rows with IS_TRAN_COMPANY 1 take part in the signed check.
                sqlStr = string.Format("select ORDER_ID,IS_SIGN,DELIVERY_STATUS,IS_TRAN_COMPANY from DS_ORDER_TRAN where ORDER_ID in (select ID from DS_ORDER where FLAGORDER='2' and TIMEFAHUO<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')) and IS_TRAN_COMPANY=1", dayT);
                DataTable DataTranOrder = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        // Both buffers are cleared per order, so statements queued for an order
                        // that is later skipped never run.
                        lstBuilder.Clear();
                        sb.Clear();
                        userId = dt.Rows[i]["USER_ID"].ToString();
                        orderId = dt.Rows[i]["ID"].ToString();
                        shopId = dt.Rows[i]["SHOP_ID"].ToString();
                        DataRow[] drTran = DataTranOrder.Select(string.Format("ORDER_ID='{0}'", orderId));
                        bool isSign = true;
                        // An order with no carrier rows counts as signed; a single row with
                        // IS_SIGN other than '1' holds it back.
                        foreach (DataRow tran in drTran)
                        {
                            string IS_SIGN = tran["IS_SIGN"].ToString();
                            if (IS_SIGN != "1")
                            {
                                isSign = false;
                            }
                        }
                        if (!isSign) //未签收
                        {
                            continue;
                        }
                        DataRow[] dr = dtOrder.Select(string.Format("ORDER_ID='{0}'", orderId));
                        // An order without items is logged and left unconfirmed.
                        if (dr.Length <= 0)
                        {
                            WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", orderId + ":该订单没有订单商品，请核查");
                            continue;
                        }
                        for (int k = 0; k < dr.Length; k++)
                        {
                            flagState = dr[k]["FLAGSTATE"].ToString();
                            // FLAGSTATE 0, 1 or 2 on any item stops the loop and skips the order;
                            // review inserts already queued for earlier items are discarded with
                            // the buffers.
                            flag = flagState == "0" || flagState == "1" || flagState == "2";
                            if (flag)
                            {
                                break;
                            }
                            shoppingId = dr[k]["SHANGPIN_ID"].ToString();
                            methodId = dr[k]["GUIGE_RELATION_ID"].ToString();//商品规格ID
                            // Queues a pending review (FLAG '0') per item, taking the ID as the
                            // table's max(ID)+1 at the time the statement runs.
                            sqlStr = string.Format("insert into DS_EVALUATE (ID,USER_ID,SHANGPIN_ID,FLAG,ORDER_ID,SHOP_ID,GUIGE_RELATION_ID,TIMECREATE) "
                                                                       + "select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}',SYSDATE from DS_EVALUATE",
                                                                        userId, shoppingId, "0", orderId, shopId, methodId);
                            lstBuilder.Add(sqlStr);
                            sb.Append(sqlStr + ";");
                        }
                        if (flag) //已经确定收货
                        {
                            continue;
                        }
                        // Marks the order complete and system-confirmed; USER_ID in the filter
                        // ties the update to the buyer read above.
                        sqlStr = string.Format("update DS_ORDER set FLAGORDER='3',TIMECOMPLETE=SYSDATE,IS_SYSTEM_CONFIRM='1' where ID='{0}' and USER_ID='{1}'", orderId, userId);
                        lstBuilder.Add(sqlStr);
                        sb.Append(";" + sqlStr);
                        sqlStr = string.Format("update DS_ORDERLIST set TIMECOMPLETE=SYSDATE where ORDER_ID='{0}' and USER_ID='{1}'", orderId, userId);
                        lstBuilder.Add(sqlStr);
                        sb.Append(";" + sqlStr);
                        // The reviews and both updates run in one call; failure is recorded with
                        // the joined statements.
                        int result = DBHelper.ExecuteNonQueryNum(lstBuilder);
                        if (result <= 0)
                        {
                            setError("DS", "ORDER_ID_" + orderId, "Order_UserConfirm", "一段时间后，后台用户默认确认收货，sql运行失败", sb.ToString());
                            WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", orderId + "数据库操作失败,sql:" + sb.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", ex);
            }
        }

        /// <summary>
        /// 获取计算值
        /// </summary>
        /// <param name="drMethod"></param>
        /// <param name="levelHost"></param>
        /// <param name="money"></param>
        /// <returns></returns>
        private decimal GetCalculate(DataRow[] drMethod, string levelHost, decimal money)
        {
            // An empty rate set yields zero.
            if (drMethod.Length <= 0)
            {
                return 0;
            }
            // METHOD_PCERNT is a percent taken from the first row, the highest METHOD_VALUE in the
            // caller's order: 5 × 90 / 100 = 4.5, kept as 4.50. Math.Round rounds midpoints to
            // even, e.g. 0.125 becomes 0.12.
            decimal result = Convert.ToDecimal(drMethod[0]["METHOD_PCERNT"]) * money;
            result = Math.Round((result / 100), 2);
            return result;
        }
        /// <summary>
        /// 获取对应等级
        /// </summary>
        /// <param name="drMethod"></param>
        /// <param name="moneyAll"></param>
        /// <param name="moneyEarning"></param>
        /// <param name="levelType"></param>
        /// <returns></returns>
        private string GetLevel(DataRow[] drMethod, decimal moneyAll, decimal moneyEarning, ref string levelType)
        {
            // With no thresholds, the name is empty and levelType keeps its input.
            if (drMethod.Length <= 0)
            {
                return "";
            }

            decimal methodValue = 0M;
            // Only the sales total is compared; moneyEarning does not affect the result.
            decimal money = moneyAll;
            string level = string.Empty;
            // Rows arrive sorted by descending METHOD_VALUE, so the first threshold not above the
            // total is the highest level reached. E.g. thresholds 10000, 5000 and 0 with a total
            // of 6200 pick the 5000 row. Rows with an empty METHOD_VALUE are skipped, and with no
            // match the name is empty and levelType is left unchanged.
            for (int i = 0; i < drMethod.Length; i++)
            {
                if (!string.IsNullOrEmpty(drMethod[i]["METHOD_VALUE"].ToString()))
                {
                    methodValue = Convert.ToDecimal(drMethod[i]["METHOD_VALUE"]);
                    if (money >= methodValue)
                    {
                        level = drMethod[i]["METHOD_NAME"].ToString();
                        levelType = drMethod[i]["METHOD_LEVEL"].ToString();
                        break;
                    }
                }
            }
            return level;
        }
    }
}
