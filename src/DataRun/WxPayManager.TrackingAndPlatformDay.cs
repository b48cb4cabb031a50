/*
 * Polls a shipment-tracking HTTP API for tracking numbers not yet marked as signed and records
 * each answer in DS_ORDER_TRAN, rolls the daily platform ledger in DS_PLATFORM_DAY forward one day
 * at a time from the previous day's closing balances, and refreshes the stored WeChat access token
 * in DS_ACCESS_TOKEN. The HTTP calls share the class's host, path, method and appcode fields, and
 * all database work goes through DBHelper, with failures written through WriteLog. The tracking
 * poll and the ledger build catch their own exceptions and log them. The token refresh has no
 * catch, so its exceptions reach the caller. The ledger insert copies from the prior day's row, so
 * each day can only be written after the day before it exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Mydb;
using Oracle.DataAccess.Client;

using System.Net;
using System.Net.Security;
using System.IO;

namespace DataRun
{
    public partial class WxPayManager
    {
        /// <summary>
        /// For each distinct unsigned shipment it queries the API and parses the answer into
        /// TranReturn. On a status other than "0" it either waits (status 205 seen less than two
        /// days after TIME_UPDATE) or retires the shipment: it marks every row IS_SIGN -1 and adds
        /// a placeholder row with IS_TRAN_COMPANY 2. On "0" it updates or inserts the
        /// IS_TRAN_COMPANY 1 row, and when issign is "1" it marks all rows of the pair signed.
        /// </summary>
        public void Order_Tran_Query() 
        {
            // Only rows with IS_SIGN '0' are loaded; the full result stays in dt so later Select
            // calls can look up TIME_UPDATE and the IS_TRAN_COMPANY 1 row of the same order and
            // tracking number.
            string orderSql = string.Format(@"select IS_TRAN_COMPANY,ORDER_ID,TRAN_NO,TRAN_COMPANY,TRAN_COMPANY_TYPE,DELIVERY_STATUS,IS_SIGN,IS_TYPE,SHOP_ID,TIME_UPDATE from DS_ORDER_TRAN where IS_SIGN='0' ");
            DataTable dt = DBHelper.ExecuteSelectCommand(orderSql);
            DataView dv = dt.DefaultView;

            // ToTable(true, ...) keeps distinct combinations of these six columns only, so rows
            // for one shipment that differ just in IS_TRAN_COMPANY, DELIVERY_STATUS or TIME_UPDATE
            // collapse into one API call.
            DataTable dt1 = dv.ToTable(true, new string[] { "ORDER_ID", "TRAN_NO", "TRAN_COMPANY", "TRAN_COMPANY_TYPE", "IS_TYPE", "SHOP_ID" });
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                // The try wraps one shipment, so a bad response, a parse error or a failed lookup
                // is logged and the loop moves on to the next shipment.
                try
                {
                    string orderId = dt1.Rows[i]["ORDER_ID"].ToString();
                    string tranNo = dt1.Rows[i]["TRAN_NO"].ToString();
                    string tranCompany = dt1.Rows[i]["TRAN_COMPANY"].ToString();
                    string tranCompanyType = dt1.Rows[i]["TRAN_COMPANY_TYPE"].ToString();
                    string shopId = dt1.Rows[i]["SHOP_ID"].ToString();

                    string isType = dt1.Rows[i]["IS_TYPE"].ToString();

                    // bodys stays empty, so the request is sent with the query string alone.
                    string bodys = "";
                    string url = host + path;
                    string result = "";
                    HttpWebRequest httpRequest = null;
                    HttpWebResponse httpResponse = null;

                    // Tracking numbers equal to one of the four listed strings, or shorter than 8
                    // characters, never reach the API; a canned status "205" reply is used
                    // instead. Example: "ABC1234" (7 characters) takes this branch and then the
                    // failure path below.
                    if (tranNo == "123456" || tranNo == "1234567" || tranNo == "12345678" || tranNo == "123456789" || tranNo.Length < 8)
                    {
                        result = "{\"status\": \"205\",\"msg\": \"没有信息\",\"result\": {\"number\": \"\",\"type\": \"\",\"list\": []}}";
                    }
                    else
                    {
                        // The type parameter is dropped when TRAN_COMPANY_TYPE is empty, e.g.
                        // "no=SF1234567" instead of "no=SF1234567&type=SF". Values are inserted as
                        // they are, without URL encoding.
                        string querys = string.Format("no={0}&type={1}", tranNo, tranCompanyType);
                        if (string.IsNullOrEmpty(tranCompanyType)) {
                            querys = string.Format("no={0}", tranNo);
                        }

                        // querys always contains "no=" here, so the check always passes and a "?"
                        // is appended.
                        if (0 < querys.Length)
                        {
                            url = url + "?" + querys;
                        }
                        // The callback is set on ServicePointManager, which is process-wide, so it
                        // stays in effect for every later HTTPS request in the application, not
                        // just this one.
                        if (host.Contains("https://"))
                        {
                            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                            httpRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                        }
                        else
                        {
                            httpRequest = (HttpWebRequest)WebRequest.Create(url);
                        }
                        // The verb comes from the method field, and the API key is sent as an
                        // "APPCODE <code>" Authorization header.
                        httpRequest.Method = method;
                        httpRequest.Headers.Add("Authorization", "APPCODE " + appcode);
                        if (0 < bodys.Length)
                        {
                            byte[] data = Encoding.UTF8.GetBytes(bodys);
                            using (Stream stream = httpRequest.GetRequestStream())
                            {
                                stream.Write(data, 0, data.Length);
                            }
                        }
                        // On a WebException the error response is kept so its body (for example a
                        // 4xx JSON message) is still read and parsed. If the exception carries no
                        // response, httpResponse is null, the using block below throws, and the
                        // per-shipment catch logs it.
                        try
                        {
                            httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                        }
                        catch (WebException ex)
                        {
                            httpResponse = (HttpWebResponse)ex.Response;
                        }

                        // The stacked using statements dispose the reader, the stream and then the
                        // response once the body has been read.
                        using (httpResponse)
                        using (Stream st = httpResponse.GetResponseStream())
                        using (StreamReader reader = new StreamReader(st, Encoding.GetEncoding("utf-8")))
                        {
                            result = reader.ReadToEnd();
                        }
                    }

                    // A body that is not JSON matching TranReturn throws here and is logged by the
                    // per-shipment catch. status is compared as a string, and only "0" reaches the
                    // success path.
                    TranReturn tc = Newtonsoft.Json.JsonConvert.DeserializeObject<TranReturn>(result);
                    string status = tc.status;

                    // Statements are batched as SQL text mapped to parameters and handed to
                    // ExecuteNonQueryNum together. Because the SQL text is the key, each distinct
                    // statement can appear only once per batch.
                    Dictionary<string, OracleParameter[]> ctlist = new Dictionary<string, OracleParameter[]>();
                    OracleParameter[] parametert;
                   
                    if (status != "0")
                    {
                        #region 查询失败
                        WriteLog.AddErrorLog("Order_Tran_Query", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---status:" + status + "--msg:" + tc.msg);

                        // A 205 answer for a number that passed the API filter gets a grace
                        // period. The newest row by TIME_UPDATE is checked, and if it is less than
                        // two days old the shipment is skipped and stays IS_SIGN '0' for the next
                        // run. Example: updated Monday 10:00 and checked Tuesday 15:00 gives
                        // Monday+2 = Wednesday 10:00, which is later than now, so the shipment is
                        // skipped. The same check on Wednesday at 11:00 falls through and retires
                        // it.
                        if (status == "205" && tranNo != "123456" && tranNo != "1234567" && tranNo != "12345678" && tranNo != "123456789" && tranNo.Length >= 8)
                        {
                            DataRow[] drTran = dt.Select(string.Format("ORDER_ID='{0}' and TRAN_NO='{1}'", orderId, tranNo), " TIME_UPDATE desc");
                            DateTime timeUpdate = Convert.ToDateTime(drTran[0]["TIME_UPDATE"]);
                            if (timeUpdate.AddDays(2) > DateTime.Now)
                            {
                                continue;
                            }
                        }

                        // Setting every row of the pair to IS_SIGN '-1' removes the shipment from
                        // the IS_SIGN='0' selection, so it is not polled again.
                        orderSql = "update DS_ORDER_TRAN set IS_SIGN='-1' where ORDER_ID=:ORDER_ID and TRAN_NO=:TRAN_NO";
                        parametert = new OracleParameter[] {  
                                                          new OracleParameter (":ORDER_ID",orderId),
                                                          new OracleParameter(":TRAN_NO",tranNo)                                                
                                                      };
                        ctlist.Add(orderSql, parametert);

                        // A one-row table holding the current time and a fixed message is
                        // serialized by Json.NET into a JSON array with one object keyed "time"
                        // and "status", and stored as LIST.
                        DataTable dtList = new DataTable();
                        dtList.Columns.Add("time");
                        dtList.Columns.Add("status");
                        dtList.Rows.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "暂无物流信息,如需物流信息请联系卖家");

                        // The placeholder row is inserted with IS_TRAN_COMPANY '2', IS_SIGN '-1',
                        // DELIVERY_STATUS '7' and TAKE_TIME '0'. Because it is already -1, it is
                        // never reselected, so each retired shipment gets one such row.
                        orderSql = "insert into DS_ORDER_TRAN (ORDER_ID,TRAN_NO,TRAN_COMPANY,TRAN_COMPANY_TYPE,DELIVERY_STATUS,IS_SIGN,LIST,TAKE_TIME,IS_TRAN_COMPANY,IS_TYPE,SHOP_ID,TIME_WRITE,TIME_UPDATE) VALUES (:ORDER_ID,:TRAN_NO,:TRAN_COMPANY,:TRAN_COMPANY_TYPE,:DELIVERY_STATUS,:IS_SIGN,:LIST,:TAKE_TIME,:IS_TRAN_COMPANY,:IS_TYPE,:SHOP_ID,SYSDATE,SYSDATE)";
                        // LIST is bound explicitly as OracleDbType.Clob instead of letting the
                        // provider infer a type from the string value.
                        OracleParameter parameterList = new OracleParameter("LIST", OracleDbType.Clob);
                        parameterList.Value = Newtonsoft.Json.JsonConvert.SerializeObject(dtList);

                        parametert = new OracleParameter[] {
                                                            new OracleParameter (":ORDER_ID",orderId),
                                                            new OracleParameter (":SHOP_ID",shopId),
                                                            new OracleParameter (":IS_TRAN_COMPANY","2"),
                                                            new OracleParameter(":TRAN_NO",tranNo),
                                                            new OracleParameter(":IS_SIGN","-1"),
                                                            new OracleParameter(":DELIVERY_STATUS","7"),
                                                            new OracleParameter(":TRAN_COMPANY_TYPE",tranCompanyType),
                                                            new OracleParameter(":TRAN_COMPANY",tranCompany),
                                                            new OracleParameter(":TAKE_TIME","0"),
                                                            new OracleParameter(":IS_TYPE",isType),
                                                            parameterList
                                                        };
                        ctlist.Add(orderSql, parametert);
                        // A count of zero or less is only logged; the shipment is not retried
                        // within this run.
                        int result1 = DBHelper.ExecuteNonQueryNum(ctlist);
                        if (result1 <= 0)
                        {
                            WriteLog.AddErrorLog("Order_Tran_Query", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---status:" + status + "--msg:" + tc.msg + "--sql运行失败");
                        }

                        #endregion
                        // The failure branch always ends here, so the success path below starts
                        // with an empty batch.
                        continue;
                    }
                    ctlist.Clear();

                    TranInfo dc = tc.result;
                    // A non-numeric deliverystatus or issign is only logged; the values are still
                    // written below.
                    if (!IsNumeric(dc.deliverystatus, true) || !IsNumeric(dc.issign, true))
                    {
                        WriteLog.AddErrorLog("Order_Tran_Query", "返回标志不正确---orderId:" + orderId + "--tranNo:" + tranNo + "---TranInfo:" + result);
                    }

                    // The tracking list from the API is re-serialized to JSON and stored as a CLOB
                    // in LIST.
                    OracleParameter parameterList1 = new OracleParameter("LIST", OracleDbType.Clob);
                    parameterList1.Value = Newtonsoft.Json.JsonConvert.SerializeObject(dc.list);

                    // Only unsigned rows are in dt, so the IS_TRAN_COMPANY 1 row is found only
                    // while it is still unsigned. The first successful answer inserts that row and
                    // later answers update it in place, leaving the originally seeded row
                    // untouched.
                    DataRow[] drs = dt.Select(string.Format("ORDER_ID='{0}' and TRAN_NO='{1}' and IS_TRAN_COMPANY=1", orderId, tranNo));
                    if (drs.Length > 0)
                    {
                        orderSql = "update DS_ORDER_TRAN set LIST=:LIST,DELIVERY_STATUS=:DELIVERY_STATUS,IS_SIGN=:IS_SIGN,TAKE_TIME=:TAKE_TIME,TIME_UPDATE=SYSDATE where ORDER_ID=:ORDER_ID and TRAN_NO=:TRAN_NO and IS_TRAN_COMPANY=1";
                        parametert = new OracleParameter[] {  
                                                          new OracleParameter (":ORDER_ID",orderId),
                                                          new OracleParameter(":TRAN_NO",tranNo),
                                                          new OracleParameter(":IS_SIGN",dc.issign),
                                                          new OracleParameter(":DELIVERY_STATUS",dc.deliverystatus),
                                                          new OracleParameter(":TAKE_TIME",dc.takeTime),
                                                          parameterList1
                                                      };
                    }
                    else {
                        orderSql = "insert into DS_ORDER_TRAN (ORDER_ID,TRAN_NO,TRAN_COMPANY,TRAN_COMPANY_TYPE,DELIVERY_STATUS,IS_SIGN,LIST,TAKE_TIME,IS_TRAN_COMPANY,IS_TYPE,SHOP_ID,TIME_WRITE,TIME_UPDATE) VALUES (:ORDER_ID,:TRAN_NO,:TRAN_COMPANY,:TRAN_COMPANY_TYPE,:DELIVERY_STATUS,:IS_SIGN,:LIST,:TAKE_TIME,:IS_TRAN_COMPANY,:IS_TYPE,:SHOP_ID,SYSDATE,SYSDATE)";
                        parametert = new OracleParameter[] {  
                                                          new OracleParameter (":ORDER_ID",orderId),
                                                          new OracleParameter (":SHOP_ID",shopId),
                                                          new OracleParameter (":IS_TRAN_COMPANY","1"),
                                                          new OracleParameter(":TRAN_NO",tranNo),
                                                          new OracleParameter(":IS_SIGN",dc.issign),
                                                          new OracleParameter(":DELIVERY_STATUS",dc.deliverystatus),
                                                          new OracleParameter(":TRAN_COMPANY_TYPE",tranCompanyType),
                                                          new OracleParameter(":TRAN_COMPANY",tranCompany),
                                                          new OracleParameter(":TAKE_TIME",dc.takeTime),
                                                          new OracleParameter(":IS_TYPE",isType),
                                                          parameterList1
                                                      };
                    }
                    ctlist.Add(orderSql, parametert);

                    // When issign is "1", this statement marks every row of the pair signed,
                    // including the seeded row that the statement above does not touch, so none of
                    // them is selected on the next run.
                    if (dc.issign == "1")
                    {
                        orderSql = "UPDATE DS_ORDER_TRAN SET IS_SIGN='1' where ORDER_ID=:ORDER_ID and TRAN_NO=:TRAN_NO";
                        parametert = new OracleParameter[] {  
                                                          new OracleParameter(":ORDER_ID",orderId),
                                                          new OracleParameter(":TRAN_NO",tranNo)
                                                      };
                        ctlist.Add(orderSql, parametert);
                    }

                    // orderSql now holds the last statement added, so the log shows that
                    // statement's text and not the whole batch.
                    int result2 = DBHelper.ExecuteNonQueryNum(ctlist);
                    if (result2 <= 0)
                    {
                        WriteLog.AddErrorLog("Order_Tran_Query", orderSql + "---orderId:" + orderId + "--tranNo:" + tranNo);
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("Order_Tran_Query", ex);
                }
            }
        }

        /// <summary>
        /// Serves as the RemoteCertificateValidationCallback installed above. It accepts a server
        /// certificate only when SslPolicyErrors is None, so any name mismatch, chain error or
        /// missing certificate rejects the connection.
        /// </summary>
        public bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds one DS_PLATFORM_DAY row per day, from the day after the latest recorded day
        /// through yesterday. It loads all charge, payment and cash-share rows for the whole range
        /// once, then sums them per day in memory with DataTable.Compute. Each insert derives that
        /// day's opening and closing balances from the previous day's row.
        /// </summary>
        public void DS_PlatformDay()
        {
            try
            {
                // Despite its name, sToday is now minus three months; it limits the first max()
                // search to recent rows.
                string sToday = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
                string sql = string.Format(@"select max(RECORD_DAY) from DS_PLATFORM_DAY where RECORD_DAY>to_date('{0}','YYYY-MM-DD HH24:MI:SS')", sToday);
                string sTime = DBHelper.ExecuteScalar(sql);
                // ExecuteScalar yields an empty value when max() finds no rows, so the search
                // widens to the whole table and then falls back to a fixed start.
                if (string.IsNullOrEmpty(sTime))
                {
                    sql = string.Format(@"select max(RECORD_DAY) from DS_PLATFORM_DAY", sToday);
                    sTime = DBHelper.ExecuteScalar(sql);
                }
                if (string.IsNullOrEmpty(sTime))
                {
                    sTime = "2019-01-01 00:00:00";
                }
                // Starts the day after the last recorded day. If RECORD_DAY max is day D, the loop
                // begins at D+1.
                DateTime dtBegin = Convert.ToDateTime(sTime).AddDays(1);


                // dtEnd is yesterday at 00:00. If the table already holds yesterday, dtBegin
                // exceeds dtEnd and the loop body never runs, though the four queries below still
                // execute.
                DateTime dtEnd = Convert.ToDateTime(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00"));

                // The range runs from dtBegin 00:00 up to and including today 00:00:00. A row
                // stamped exactly at today's midnight is loaded, but its to_char date is today's,
                // which no loop day matches. Dates are returned as 'yyyy-mm-dd' strings so the
                // Compute filters can compare them as text.
                sql = string.Format(@"select FEE+GIVEN_FEE as FEE,to_char(TIME_WRITE,'yyyy-mm-dd') as TIME_WRITE,FLAG_PAYMENT from DS_WARTER_CHARGE where TIME_WRITE>=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and  TIME_WRITE <=to_date('{1}','YYYY-MM-DD HH24:MI:SS')", dtBegin.ToString("yyyy-MM-dd 00:00:00"), dtEnd.AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
                DataTable dt1 = DBHelper.ExecuteSelectCommand(sql);

                sql = string.Format(@"select FEE,SUPPLY_FEE,to_char(TIME_WRITE,'yyyy-mm-dd') as TIME_WRITE,FLAG_PAYMENT,PAY_TYPE from DS_WARTER_PAY where TIME_WRITE>=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and  TIME_WRITE <=to_date('{1}','YYYY-MM-DD HH24:MI:SS')", dtBegin.ToString("yyyy-MM-dd 00:00:00"), dtEnd.AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
                DataTable dt2 = DBHelper.ExecuteSelectCommand(sql);

                // Rows are admitted by creation date or by check or cash date, but the per-day
                // sums below filter on TIMECREATE alone.
                sql = string.Format(@"select CASH_FEE,to_char(TIMECREATE,'yyyy-mm-dd') as TIMECREATE,to_char(TIME_CHECK,'yyyy-mm-dd') as TIME_CHECK,to_char(TIME_CASH,'yyyy-mm-dd') as TIME_CASH,FLAGAPPROVED,FLAGCASH from DS_BILL_CASH_SHARE where TIMECREATE>=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and  (TIMECREATE <=to_date('{1}','YYYY-MM-DD HH24:MI:SS') or TIME_CHECK <=to_date('{1}','YYYY-MM-DD HH24:MI:SS') or TIME_CASH <=to_date('{1}','YYYY-MM-DD HH24:MI:SS'))", dtBegin.ToString("yyyy-MM-dd 00:00:00"), dtEnd.AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
                DataTable dt3 = DBHelper.ExecuteSelectCommand(sql);

                // Same rows as dt3 plus FEE; dt3 is split by FLAGCASH, while dt4 totals across all
                // cash types.
                sql = string.Format(@"select FEE,CASH_FEE,to_char(TIMECREATE,'yyyy-mm-dd') as TIMECREATE,to_char(TIME_CHECK,'yyyy-mm-dd') as TIME_CHECK,to_char(TIME_CASH,'yyyy-mm-dd') as TIME_CASH,FLAGAPPROVED,FLAGCASH from DS_BILL_CASH_SHARE where TIMECREATE>=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and  (TIMECREATE <=to_date('{1}','YYYY-MM-DD HH24:MI:SS') or TIME_CHECK <=to_date('{1}','YYYY-MM-DD HH24:MI:SS') or TIME_CASH <=to_date('{1}','YYYY-MM-DD HH24:MI:SS'))", dtBegin.ToString("yyyy-MM-dd 00:00:00"), dtEnd.AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
                DataTable dt4 = DBHelper.ExecuteSelectCommand(sql);
                              
                // Days are processed in ascending order because each insert reads the row written
                // for the day before.
                for (DateTime dt = dtBegin; dt <= dtEnd; dt = dt.AddDays(1))
                {
                    string sTime1 = dt.ToString("yyyy-MM-dd");

                    #region 角色统计
                    // Compute returns DBNull when no row matches, and its ToString is empty; the
                    // empty results are replaced with "0" further down.
                    string WXXCX_CHARGE = dt1.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_wxxcx'", sTime1)).ToString();
                    string WXAPP_CHARGE = dt1.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_wxapp'", sTime1)).ToString();
                    string ALIPAY_CHARGE = dt1.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_AlipayApp'", sTime1)).ToString();
                    // Card charges combine the DS_Card and DS_CardRefund payment flags into one
                    // figure.
                    string CARD_CHARGE = dt1.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT in('DS_Card','DS_CardRefund')", sTime1)).ToString();
                       
                    string WXXCX_PAY = dt2.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_wxxcx'", sTime1)).ToString();
                    string WXAPP_PAY = dt2.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_wxapp'", sTime1)).ToString();
                    string ALIPAY_PAY = dt2.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_AlipayApp'", sTime1)).ToString();
                    string REMAINER_PAY = dt2.Compute("sum(FEE)", string.Format("TIME_WRITE='{0}' and FLAG_PAYMENT='DS_Remainer'", sTime1)).ToString();

                    // FLAGAPPROVED values are grouped as (0,1), 3 and (2,4) throughout, and each
                    // group is summed separately.
                    string USER_APPLY_BANK = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (0,1) and FLAGCASH='Bank'", sTime1)).ToString();
                    string USER_APPLY_BANK_SUCCESS = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED=3 and FLAGCASH='Bank'", sTime1)).ToString();
                    string USER_APPLY_REMAINER = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (0,1) and FLAGCASH='Remainer'", sTime1)).ToString();
                    string USER_APPLY_REMAINER_SUCCESS = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED=3 and FLAGCASH='Remainer'", sTime1)).ToString();

                    string SHOP_APPLY = dt4.Compute("sum(FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (0,1)", sTime1)).ToString();
                    string SHOP_APPLY_SUCCESS = dt4.Compute("sum(FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED=3", sTime1)).ToString();
                    string USER_APPLY = dt4.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (0,1)", sTime1)).ToString();
                    string USER_APPLY_SUCCESS = dt4.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED=3", sTime1)).ToString();

                    string USER_APPLY_BANK_FAIL = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (2,4) and FLAGCASH='Bank'", sTime1)).ToString();
                    string USER_APPLY_REMAINER_FAIL = dt3.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (2,4) and FLAGCASH='Remainer'", sTime1)).ToString();
                   
                    string SHOP_APPLY_ALL_FAIL = dt4.Compute("sum(FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (2,4)", sTime1)).ToString();
                    string USER_APPLY_FAIL= dt4.Compute("sum(CASH_FEE)", string.Format("TIMECREATE='{0}' and FLAGAPPROVED in (2,4)", sTime1)).ToString();
                    
                    string SUPPLY_FEE = dt2.Compute("sum(SUPPLY_FEE)", string.Format("TIME_WRITE='{0}'", sTime1)).ToString();

                    WXXCX_CHARGE = string.IsNullOrEmpty(WXXCX_CHARGE) ? "0" : WXXCX_CHARGE;
                    WXAPP_CHARGE = string.IsNullOrEmpty(WXAPP_CHARGE) ? "0" : WXAPP_CHARGE;
                    ALIPAY_CHARGE = string.IsNullOrEmpty(ALIPAY_CHARGE) ? "0" : ALIPAY_CHARGE;
                    CARD_CHARGE = string.IsNullOrEmpty(CARD_CHARGE) ? "0" : CARD_CHARGE;
                    
                    WXXCX_PAY = string.IsNullOrEmpty(WXXCX_PAY) ? "0" : WXXCX_PAY;
                    WXAPP_PAY = string.IsNullOrEmpty(WXAPP_PAY) ? "0" : WXAPP_PAY;
                    ALIPAY_PAY = string.IsNullOrEmpty(ALIPAY_PAY) ? "0" : ALIPAY_PAY;
                    REMAINER_PAY = string.IsNullOrEmpty(REMAINER_PAY) ? "0" : REMAINER_PAY;
                    
                    USER_APPLY_BANK = string.IsNullOrEmpty(USER_APPLY_BANK) ? "0" : USER_APPLY_BANK;
                    USER_APPLY_BANK_SUCCESS = string.IsNullOrEmpty(USER_APPLY_BANK_SUCCESS) ? "0" : USER_APPLY_BANK_SUCCESS;
                    USER_APPLY_REMAINER = string.IsNullOrEmpty(USER_APPLY_REMAINER) ? "0" : USER_APPLY_REMAINER;
                    USER_APPLY_REMAINER_SUCCESS = string.IsNullOrEmpty(USER_APPLY_REMAINER_SUCCESS) ? "0" : USER_APPLY_REMAINER_SUCCESS;

                   
                    SHOP_APPLY = string.IsNullOrEmpty(SHOP_APPLY) ? "0" : SHOP_APPLY;
                    SHOP_APPLY_SUCCESS = string.IsNullOrEmpty(SHOP_APPLY_SUCCESS) ? "0" : SHOP_APPLY_SUCCESS;
                    USER_APPLY = string.IsNullOrEmpty(USER_APPLY) ? "0" : USER_APPLY;
                    USER_APPLY_SUCCESS = string.IsNullOrEmpty(USER_APPLY_SUCCESS) ? "0" : USER_APPLY_SUCCESS;

                    USER_APPLY_BANK_FAIL = string.IsNullOrEmpty(USER_APPLY_BANK_FAIL) ? "0" : USER_APPLY_BANK_FAIL;
                    USER_APPLY_REMAINER_FAIL = string.IsNullOrEmpty(USER_APPLY_REMAINER_FAIL) ? "0" : USER_APPLY_REMAINER_FAIL;

                    SHOP_APPLY_ALL_FAIL = string.IsNullOrEmpty(SHOP_APPLY_ALL_FAIL) ? "0" : SHOP_APPLY_ALL_FAIL;
                    USER_APPLY_FAIL = string.IsNullOrEmpty(USER_APPLY_FAIL) ? "0" : USER_APPLY_FAIL;

                    SUPPLY_FEE = string.IsNullOrEmpty(SUPPLY_FEE) ? "0" : SUPPLY_FEE;

                    // The (0,1) total is reduced by the (2,4) total and rounded to two decimals.
                    // Example: 100.00 applied and 30.50 failed gives "69.50". Because the groups
                    // are disjoint, the result can be negative.
                    USER_APPLY_BANK = Math.Round(Convert.ToDecimal(USER_APPLY_BANK) - Convert.ToDecimal(USER_APPLY_BANK_FAIL), 2).ToString("0.00");
                    USER_APPLY_REMAINER = Math.Round(Convert.ToDecimal(USER_APPLY_REMAINER) - Convert.ToDecimal(USER_APPLY_REMAINER_FAIL), 2).ToString("0.00");

                    SHOP_APPLY = Math.Round(Convert.ToDecimal(SHOP_APPLY) - Convert.ToDecimal(SHOP_APPLY_ALL_FAIL), 2).ToString("0.00");
                    USER_APPLY = Math.Round(Convert.ToDecimal(USER_APPLY)- Convert.ToDecimal(USER_APPLY_FAIL), 2).ToString("0.00");
                    // This must follow the USER_APPLY line, because it subtracts the
                    // already-netted value. Example: supply 50, USER_APPLY (0,1) 40, fail 10 gives
                    // USER_APPLY 30 and SUPPLY_FEE 20.00.
                    SUPPLY_FEE = Math.Round(Convert.ToDecimal(SUPPLY_FEE) - Convert.ToDecimal(USER_APPLY), 2).ToString("0.00");
                    #endregion       
                   

                    // INSERT ... SELECT copies the previous day's *_AFTER columns into the new
                    // row's opening columns and computes its own *_AFTER as opening plus that
                    // day's movements. For example, USER_REMAINER_AFTER is the previous value plus
                    // all four charges, minus REMAINER_PAY, plus USER_APPLY_REMAINER_SUCCESS. If
                    // no row exists for the previous day, the SELECT produces no row.
                    sql = @"Insert into DS_PLATFORM_DAY (RECORD_DAY,USER_REMAINER,PLATFORM_WXXCX,PLATFORM_WXAPP,PLATFORM_ALIPAY,SHOP_ALL,SHOP_SUPPLY,USER_REMAINER_AFTER,PLATFORM_WXXCX_AFTER,PLATFORM_WXAPP_AFTER,PLATFORM_ALIPAY_AFTER,SHOP_ALL_AFTER,SHOP_SUPPLY_AFTER,WXXCX_CHARGE,WXAPP_CHARGE,ALIPAY_CHARGE,CARD_CHARGE,WXXCX_PAY,WXAPP_PAY,ALIPAY_PAY,REMAINER_PAY,SHOP_APPLY,SHOP_APPLY_SUCCESS,USER_APPLY_BANK,USER_APPLY_BANK_SUCCESS,USER_APPLY_REMAINER,USER_APPLY_REMAINER_SUCCESS,TIME_WRITE) select to_date(:RECORD_DAY,'YYYY-MM-DD'),USER_REMAINER_AFTER,PLATFORM_WXXCX_AFTER,PLATFORM_WXAPP_AFTER,PLATFORM_ALIPAY_AFTER,SHOP_ALL_AFTER,SHOP_SUPPLY_AFTER,USER_REMAINER_AFTER+:WXXCX_CHARGE+:WXAPP_CHARGE+:ALIPAY_CHARGE+:CARD_CHARGE-:REMAINER_PAY+:USER_APPLY_REMAINER_SUCCESS,PLATFORM_WXXCX_AFTER+:WXXCX_CHARGE+:WXXCX_PAY,PLATFORM_WXAPP_AFTER+:WXAPP_CHARGE+:WXAPP_PAY,PLATFORM_ALIPAY_AFTER+:ALIPAY_CHARGE+:ALIPAY_PAY,SHOP_ALL_AFTER+:WXXCX_PAY+:WXAPP_PAY+:ALIPAY_PAY+:REMAINER_PAY-:SHOP_APPLY_ALL,SHOP_SUPPLY_AFTER+:SUPPLY_FEE,:WXXCX_CHARGE,:WXAPP_CHARGE,:ALIPAY_CHARGE,:CARD_CHARGE,:WXXCX_PAY,:WXAPP_PAY,:ALIPAY_PAY,:REMAINER_PAY,:SHOP_APPLY,:SHOP_APPLY_SUCCESS,:USER_APPLY_BANK,:USER_APPLY_BANK_SUCCESS,:USER_APPLY_REMAINER,:USER_APPLY_REMAINER_SUCCESS,SYSDATE from DS_PLATFORM_DAY where RECORD_DAY=to_date(:RECORD_DAY_BEFORE,'YYYY-MM-DD')";
                    // All amounts are bound as decimal strings, and :SHOP_APPLY_ALL receives the
                    // netted SHOP_APPLY value.
                    OracleParameter[] parametert = {  
                                                    new OracleParameter (":RECORD_DAY",sTime1),
                                                    new OracleParameter(":RECORD_DAY_BEFORE",dt.AddDays(-1).ToString("yyyy-MM-dd")),

                                                    new OracleParameter(":WXXCX_CHARGE",WXXCX_CHARGE),
                                                    new OracleParameter(":WXAPP_CHARGE",WXAPP_CHARGE),
                                                    new OracleParameter(":ALIPAY_CHARGE",ALIPAY_CHARGE),
                                                    new OracleParameter(":CARD_CHARGE",CARD_CHARGE),

                                                    new OracleParameter(":WXXCX_PAY",WXXCX_PAY),
                                                    new OracleParameter(":WXAPP_PAY",WXAPP_PAY),
                                                    new OracleParameter(":ALIPAY_PAY",ALIPAY_PAY),
                                                    new OracleParameter(":REMAINER_PAY",REMAINER_PAY),

                                                    new OracleParameter(":SHOP_APPLY",SHOP_APPLY),
                                                    new OracleParameter(":SHOP_APPLY_SUCCESS",SHOP_APPLY_SUCCESS),
                                                    new OracleParameter(":USER_APPLY_BANK",USER_APPLY_BANK),
                                                    new OracleParameter(":USER_APPLY_BANK_SUCCESS",USER_APPLY_BANK_SUCCESS),
                                                    new OracleParameter(":USER_APPLY_REMAINER",USER_APPLY_REMAINER),
                                                    new OracleParameter(":USER_APPLY_REMAINER_SUCCESS",USER_APPLY_REMAINER_SUCCESS),

                                                    new OracleParameter(":SUPPLY_FEE",SUPPLY_FEE),
                                                    new OracleParameter(":SHOP_APPLY_ALL",SHOP_APPLY)
                                                  };
                    // A failed insert stops the loop, so no later day is built on a missing one.
                    // The next run restarts from the latest RECORD_DAY.
                    bool result = DBHelper.ExecuteNonQuery(sql, parametert);
                    if (result == false)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sql);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", ex);
            }           
        }

        /// <summary>
        /// Fetches a client_credential token for the "DS_wxxcx" configuration and stores the token
        /// and expires_in in DS_ACCESS_TOKEN. It has no catch, so network or parse exceptions reach
        /// the caller.
        /// </summary>
        public void AccessTokenGet()
        {
            // APPID and xcxSecret are read as static members after the WxPayConfig constructor has
            // run with "DS_wxxcx".
            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig("DS_wxxcx");
            string appId = WxPayAPI.WxPayConfig.APPID;
            string secret = WxPayAPI.WxPayConfig.xcxSecret;
            // The app secret travels in the query string of the token request built on
            // SettingManager's WeChatApiHost.
            string url = new SettingManager().WeChatApiHost + "/cgi-bin/token?appid=" + appId + "&secret=" + secret + "&grant_type=client_credential";
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.Method = method;
            // 获取微信返回的Response  
            using (WebResponse res = httpRequest.GetResponse())
            {
                HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();

                StreamReader reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                string json = reader.ReadToEnd();
                // The untyped DeserializeObject result is cast to JObject, so a reply that is not
                // a JSON object throws here.
                Newtonsoft.Json.Linq.JObject jd = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                // An error reply without both access_token and expires_in is logged with its raw
                // JSON, and the method returns without touching the database.
                if (jd == null || jd["access_token"] == null || jd["expires_in"] == null) {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", "返回值出错：--token:" + json);
                    return;
                }

                string access_token = jd["access_token"].ToString();
                string expires_in = jd["expires_in"].ToString();

                // The update is keyed on TOKEN_APP_ID. If no row exists for this app id, nothing
                // is stored, because the method never inserts one.
                string sql = "update DS_ACCESS_TOKEN set ACCESS_TOKEN=:ACCESS_TOKEN,EXPIRES_IN=:EXPIRES_IN,TIME_UPDATE=SYSDATE where TOKEN_APP_ID =:TOKEN_APP_ID";
                OracleParameter[] parametert = {  
                                                    new OracleParameter(":ACCESS_TOKEN",access_token),
                                                    new OracleParameter(":EXPIRES_IN",expires_in),
                                                    new OracleParameter(":TOKEN_APP_ID",appId)
                                               };
                // A false result is only logged; the fetched token is not kept anywhere else.
                bool result = DBHelper.ExecuteNonQuery(sql, parametert);
                if (result == false)
                {
                    WriteLog.AddErrorLog("WxPayManager-AccessTokenGet", sql);
                }
            }
        }
    }

}
