/*
 * Refreshes the WeChat access tokens of two configured apps and runs two scheduled order jobs
 * against the Oracle tables. Each token method loads app settings by key, calls the token endpoint
 * on WeChatApiHost, and writes the returned token into that app's DS_ACCESS_TOKEN row.
 * wx_orderRefundApplyClose closes after-sale on order lines past a configured day limit in two
 * passes, then marks parent orders closed once every one of their lines is closed.
 * orderNOMoneyCancel cancels state '0' orders older than ORDER_CANCEL_HOUR hours and returns their
 * stock. The order jobs catch and log exceptions; the token methods log only bad replies and
 * failed updates.
 */
using Mydb;
using Newtonsoft.Json.Linq;
using Oracle.DataAccess.Client;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using ZHWYKJ.Tool;

namespace DataRun
{
    public partial class WxPayManager
    {
        #region ----创建/get公众号accessToken----
        /// <summary>
        /// 获取商家精致通Token
        /// </summary>
        /// <returns></returns>
        public void AccessTokenGetJZT()
        {
            // The new instance is not kept; appId and secret come from static WxPayConfig members
            // read right after it, with "DS_wxxcx_jzt" passed as the key.
            new WxPayAPI.WxPayConfig("DS_wxxcx_jzt");
            string appId = WxPayAPI.WxPayConfig.APPID;
            // This method takes xcxSecret, while AccessTokenGetApp takes APPSECRET.
            string appSecret = WxPayAPI.WxPayConfig.xcxSecret;

            //1.access_token是公众号的全局唯一接口调用凭据
            string url = new SettingManager().WeChatApiHost + "/cgi-bin/token?appid=" + appId + "&secret=" + appSecret + "&grant_type=client_credential";

            // There is no try/catch here, so a network failure or an error status thrown by
            // GetResponse leaves this method and reaches the caller, and the stored token stays as
            // it was.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = WxPayManager.method;
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                HttpWebResponse response = (HttpWebResponse)webResponse;
                // The body is decoded as UTF-8 and read whole before parsing.
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string json = sr.ReadToEnd();
                JObject jo = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                // A reply lacking access_token or expires_in is logged with its raw body and the
                // method returns without touching the database.
                if (jo == null || jo["access_token"] == null || jo["expires_in"] == null)
                {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", "返回值出错：--token:" + json);
                    return;
                }
                string accessToken = jo["access_token"].ToString();
                // The token value is stored as text, so a numeric "expires_in":7200 becomes the
                // string "7200".
                string expiresIn = jo["expires_in"].ToString();

                // This only updates, so a DS_ACCESS_TOKEN row for this TOKEN_APP_ID must already
                // exist. TIME_UPDATE takes the database clock (SYSDATE), not the local one.
                string sql = "update DS_ACCESS_TOKEN set ACCESS_TOKEN=:ACCESS_TOKEN,EXPIRES_IN=:EXPIRES_IN,TIME_UPDATE=SYSDATE where TOKEN_APP_ID =:TOKEN_APP_ID";
                OracleParameter[] parameters = new OracleParameter[] {
                                new OracleParameter(":ACCESS_TOKEN", accessToken),
                                new OracleParameter(":EXPIRES_IN", expiresIn),
                                new OracleParameter(":TOKEN_APP_ID", appId)
                };
                bool flgToken = DBHelper.ExecuteNonQuery(sql, parameters);
                // A failed update is only logged with the SQL and app id; nothing retries it.
                if (!flgToken)
                {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", sql + "--token_app_id:" + appId);
                }
            }
        }

        /// <summary>
        /// 获取App Token
        /// </summary>
        /// <returns></returns>
        public void AccessTokenGetApp()
        {
            // Same flow as AccessTokenGetJZT, but with the "DS_wxapp" settings and APPSECRET, so
            // it writes the row keyed by this app's own APPID.
            new WxPayAPI.WxPayConfig("DS_wxapp");
            string appId = WxPayAPI.WxPayConfig.APPID;
            string appSecret = WxPayAPI.WxPayConfig.APPSECRET;

            //1.access_token是公众号的全局唯一接口调用凭据
            string url = new SettingManager().WeChatApiHost + "/cgi-bin/token?appid=" + appId + "&secret=" + appSecret + "&grant_type=client_credential";

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = WxPayManager.method;
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                HttpWebResponse response = (HttpWebResponse)webResponse;
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string json = sr.ReadToEnd();
                JObject jo = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                if (jo == null || jo["access_token"] == null || jo["expires_in"] == null)
                {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", "返回值出错：--token:" + json);
                    return;
                }
                string accessToken = jo["access_token"].ToString();
                string expiresIn = jo["expires_in"].ToString();

                string sql = "update DS_ACCESS_TOKEN set ACCESS_TOKEN=:ACCESS_TOKEN,EXPIRES_IN=:EXPIRES_IN,TIME_UPDATE=SYSDATE where TOKEN_APP_ID =:TOKEN_APP_ID";
                OracleParameter[] parameters = new OracleParameter[] {
                                new OracleParameter(":ACCESS_TOKEN", accessToken),
                                new OracleParameter(":EXPIRES_IN", expiresIn),
                                new OracleParameter(":TOKEN_APP_ID", appId)
                };
                bool flgToken = DBHelper.ExecuteNonQuery(sql, parameters);
                if (!flgToken)
                {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", sql + "--token_app_id:" + appId);
                }
            }
        }
        #endregion

        #region ----订单售后关闭：超过售后期限不处理售后----

        /// <summary>
        /// The passes run in order because the parent-order step counts line rows whose FLAGAFTER
        /// the two line passes have just set to '4'.
        /// </summary>
        public void wx_orderRefundApplyClose()
        {
            //是否开启售后
            try
            {
                string sql = "select REFUND_APPLY_DATE from DS_PARAM_DATE_SP_REFUND where FLAG=1";
                // The limit is a day count taken from the FLAG=1 row and placed into the queries
                // below as text.
                string REFUND_APPLY_DATE = DBHelper.ExecuteScalar(sql);
                // Oracle date subtraction yields days, so a line completed 2.5 days ago with a
                // limit of 2 gives 2.5 > 2 and is selected.
                string nowTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // First pass: lines in FLAGSTATE '3' whose TIMECOMPLETE is older than the limit.
                // The join with DS_SHANGPIN keeps only lines whose product row still exists.
                sql = string.Format("select DS_ORDERLIST.ID,ORDER_ID,SHANGPIN_ID,DS_ORDERLIST.SHOP_ID from DS_ORDERLIST,DS_SHANGPIN where DS_ORDERLIST.SHANGPIN_ID=DS_SHANGPIN.ID and (to_date('{0}','yyyy-MM-dd HH24:MI:ss')-DS_ORDERLIST.TIMECOMPLETE)>{1} and DS_ORDERLIST.FLAGSTATE ='3'", nowTime, REFUND_APPLY_DATE);
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                string ID = string.Empty, ORDER_ID = string.Empty, SHANGPIN_ID = string.Empty, SHOP_ID = string.Empty;
                bool flg_update = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Each row has its own try, so one failing update does not stop the rest; the
                    // catch logs the SQL text rather than the exception.
                    try
                    {
                        // Setting FLAGSTATE to '4' as well means the row no longer matches
                        // FLAGSTATE '3' and is not selected again on the next run.
                        sql = "update DS_ORDERLIST set FLAGAFTER='4',FLAGSTATE='4' where ID=:ID and ORDER_ID=:ORDER_ID and SHANGPIN_ID=:SHANGPIN_ID";
                        // The update matches on ID, ORDER_ID and SHANGPIN_ID together, all passed
                        // as bound parameters taken from the selected row.
                        flg_update = DBHelper.ExecuteNonQuery(sql, new OracleParameter[] {
                                new OracleParameter(":ID", dt.Rows[i]["ID"].ToString()),
                                new OracleParameter(":ORDER_ID", dt.Rows[i]["ORDER_ID"].ToString()),
                                new OracleParameter(":SHANGPIN_ID", dt.Rows[i]["SHANGPIN_ID"].ToString())
                        });
                        if (!flg_update)
                        {
                            // A false result is recorded through setError under an "ORDER_ID_" key
                            // and also written to the error log.
                            setError("DS", "ORDER_ID_" + dt.Rows[i]["ORDER_ID"].ToString(), "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sql);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                    }
                }
                // Second pass: lines in states '6' to '12', measured from TIMEEND instead of
                // TIMECOMPLETE. FLAGAFTER<>4 skips lines already closed, so a rerun does not
                // update them again.
                sql = string.Format("select DS_ORDERLIST.ID,ORDER_ID,SHANGPIN_ID,DS_ORDERLIST.SHOP_ID from DS_ORDERLIST,DS_SHANGPIN where DS_ORDERLIST.SHANGPIN_ID=DS_SHANGPIN.ID and (to_date('{0}','yyyy-MM-dd HH24:MI:ss')-DS_ORDERLIST.TIMEEND)>{1} and DS_ORDERLIST.FLAGSTATE in ('6','7','8','9','10','11','12') and FLAGAFTER<>4", nowTime, REFUND_APPLY_DATE);
                dt = DBHelper.ExecuteSelectCommand(sql);
                ID = string.Empty; ORDER_ID = string.Empty; SHANGPIN_ID = string.Empty; SHOP_ID = string.Empty;
                flg_update = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        // Only FLAGAFTER changes here; FLAGSTATE keeps its current value.
                        sql = "update DS_ORDERLIST set FLAGAFTER='4' where ID=:ID and ORDER_ID=:ORDER_ID and SHANGPIN_ID=:SHANGPIN_ID";
                        flg_update = DBHelper.ExecuteNonQuery(sql, new OracleParameter[] {
                                new OracleParameter(":ID", dt.Rows[i]["ID"].ToString()),
                                new OracleParameter(":ORDER_ID", dt.Rows[i]["ORDER_ID"].ToString()),
                                new OracleParameter(":SHANGPIN_ID", dt.Rows[i]["SHANGPIN_ID"].ToString())
                        });
                        if (!flg_update)
                        {
                            setError("DS", "ORDER_ID_" + dt.Rows[i]["ORDER_ID"].ToString(), "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sql);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                    }
                }
                //父订单售后关闭
                sql = string.Format("select ID,ALLPRICE,REFUNDFEE from DS_ORDER where FLAGAFTER='0' and FLAGORDER in('3','6')", nowTime);
                // Parent orders still open for after-sale (FLAGAFTER '0') with FLAGORDER '3' or
                // '6'.
                DataTable dt_ORDER = DBHelper.ExecuteSelectCommand(sql);
                StringBuilder sb_ORDER_ID = new StringBuilder();
                for (int i = 0; i < dt_ORDER.Rows.Count; i++)
                {
                    sb_ORDER_ID.Append(dt_ORDER.Rows[i]["ID"].ToString() + ",");
                }
                // The joined ID list serves only to check whether any such parent exists; the next
                // query selects the same parents again through a subquery.
                string ORDER_ID_strs = sb_ORDER_ID.ToString().TrimEnd(',');
                if (!string.IsNullOrEmpty(ORDER_ID_strs))
                {
                    sql = "select ID,ORDER_ID,FLAGAFTER from DS_ORDERLIST where ORDER_ID in (select ID from DS_ORDER where FLAGAFTER='0' and FLAGORDER in('3','6'))";
                    dt = DBHelper.ExecuteSelectCommand(sql);
                    var dv = dt.DefaultView;
                    // Distinct ORDER_ID values, so each parent order is evaluated once however
                    // many lines it has.
                    var dtOrder_ID = dv.ToTable(true, "ORDER_ID");
                    int count = 0;
                    int falgAfterCount = 0;
                    for (int i = 0; i < dtOrder_ID.Rows.Count; i++)
                    {
                        try
                        {
                            string order_id_indext = dtOrder_ID.Rows[i]["ORDER_ID"].ToString();
                            System.Collections.Generic.List<string> sqllist = new System.Collections.Generic.List<string>();
                            // Both counts filter the in-memory table. For example, an order with 3
                            // lines, all 3 at FLAGAFTER '4', gives 3 == 3 and the parent is
                            // closed; with only 2 closed it is left for a later run.
                            count = dt.Select(string.Format("ORDER_ID='{0}'", order_id_indext)).Length;
                            falgAfterCount = dt.Select(string.Format("ORDER_ID='{0}' and FLAGAFTER='4'", order_id_indext)).Length;
                            // The count != 0 test keeps a parent with no matching lines from being
                            // closed.
                            if (count == falgAfterCount && count != 0)
                            {
                                sql = "update DS_ORDER set FLAGAFTER='4' where ID=:ID";
                                sqllist.Add(sql);
                                flg_update = DBHelper.ExecuteNonQuery(sql, new OracleParameter[] {
                                        new OracleParameter(":ID", order_id_indext)
                                });
                                if (!flg_update)
                                {
                                    setError("DS", "ORDER_ID_FLAGAFTER_" + order_id_indext, "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sql);
                                    WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", ex);
            }
        }
        #endregion

        #region ----订单取消，需要退还库存及用户积分----
        /// <summary>
        /// 无款项订单超时未支付取消
        /// </summary>
        public void orderNOMoneyCancel()
        {
            try
            {
                // The cutoff is the local time minus ORDER_CANCEL_HOUR hours; with 24, orders
                // placed 24 or more hours ago qualify.
                string ORDERTIME = DateTime.Now.AddHours(-ORDER_CANCEL_HOUR).ToString("yyyy-MM-dd HH:mm:ss");
                string sql = string.Format("select ID,USER_ID  from DS_ORDER where FLAGORDER='0' and TIMEORDER<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", ORDERTIME);
                DataTable dt = DBHelper.ExecuteSelectCommand(sql);
                string ORDER_ID = string.Empty; string USER_ID = string.Empty;
                System.Collections.Generic.List<string> sqllist = new System.Collections.Generic.List<string>();
                string msg = string.Empty;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        // A fresh list is built for each order, so each batch holds only that
                        // order's statements.
                        sqllist = new System.Collections.Generic.List<string>();
                        USER_ID = dt.Rows[i]["USER_ID"].ToString();
                        ORDER_ID = dt.Rows[i]["ID"].ToString();
                        sql = string.Format("select SHANGPIN_ID,SHANGPIN_NUM from DS_ORDERLIST where ORDER_ID='{0}' ", ORDER_ID);
                        // Line items are read before any update so the quantities to return are
                        // known.
                        DataTable dt_orderlist = DBHelper.ExecuteSelectCommand(sql);
                        // The FLAGORDER='0' condition keeps an order whose state changed since the
                        // select from being cancelled. It is added first because every later
                        // statement checks for FLAGORDER='5'.
                        sql = string.Format("update DS_ORDER set FLAGORDER='5',TIMECANCEL=SYSDATE,FLAGCONFIRM='4' where ID='{0}' and user_id='{1}' and FLAGORDER='0'", ORDER_ID, USER_ID);
                        sqllist.Add(sql);
                        //更新详单状态
                        sql = string.Format("update DS_ORDERLIST set FLAGSTATE='5' where ORDER_ID='{0}' and user_id='{1}' and exists (select 1 from DS_ORDER where ID='{0}' and FLAGORDER='5')", ORDER_ID, USER_ID);
                        sqllist.Add(sql);
                        //修改商品库存
                        for (int j = 0; j < dt_orderlist.Rows.Count; j++)
                        {
                            string num = dt_orderlist.Rows[j]["SHANGPIN_NUM"].ToString();
                            // Each line returns its quantity: SHANGPIN_NUM 2 adds 2 to KUCUN and
                            // subtracts 2 from SOLDNUM. One statement per line means a product on
                            // two lines is adjusted twice.
                            sql = string.Format("update DS_SHANGPIN set KUCUN=KUCUN+{1},SOLDNUM=SOLDNUM-{1} where ID='{0}' and exists (select 1 from DS_ORDER where ID='{2}' and FLAGORDER='5')", dt_orderlist.Rows[j]["SHANGPIN_ID"].ToString(), num, ORDER_ID);
                            sqllist.Add(sql);
                        }
                        // The whole batch for this order goes to ExecuteNonQueryNum, and a result
                        // of zero or less counts as failure.
                        int result = DBHelper.ExecuteNonQueryNum(sqllist);
                        if (result <= 0)
                        {
                            // On failure all of the order's statements are joined with ";" so the
                            // log and the setError record show the complete batch.
                            msg = string.Join(";", sqllist);
                            setError("DS", "ORDER_ID_" + ORDER_ID, "orderNOMoneyCancel", "售后关闭，sql运行失败", msg);
                            WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", ORDER_ID + "数据库操作失败,sql:" + msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", ex);
                    }
                }

            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", ex);
            }
        }
        #endregion
    }
}
