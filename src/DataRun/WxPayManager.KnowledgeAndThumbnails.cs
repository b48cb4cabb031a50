/*
 * Runs scheduled maintenance jobs against the database and the upload folders: reconciling pending
 * coin top-ups against WeChat Pay order queries, settling stale expert questions, approving
 * questions, promoting high-point users, purging old verification codes, and producing video
 * thumbnails with ffmpeg. Each database job selects candidate rows, builds SQL strings for each
 * row, runs them through DBHelper, and on failure records the statements with setError and
 * WriteLog. Thumbnails flow from CatchImage through getImgFfmpeg, GetDirVideo and videoImg to
 * userFfmpeg, which calls GetMovWidthAndHeight, ffmpeg and PictureCut.MakeThumbnail. Progress for
 * each video category is a date that userFfmpeg writes through ini under section Path, so later
 * runs can skip days already covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mydb;
using System.Data;
using System.Xml.Serialization;
using System.IO;
using AlipayAPI;

namespace DataRun

{
    /// <summary>
    /// 微信支付
    /// </summary>
    public partial class WxPayManager
    {

        /// <summary>
        /// 知识付费升级与充值对账
        /// </summary>
        public void wx_orderConfirmZS()
        {
            // The single try covers the whole loop, so an exception on any row (a FEE that
            // Convert.ToDecimal cannot read, or a query result lacking a column read below) is
            // logged once and the remaining rows wait for the next run.
            try
            {
                // FLAGCONFIRM '6' marks payments awaiting reconciliation; only the two paid-order
                // branches below set it to '1' or '2', so a row whose query fails, returns no
                // rows, or shows an unpaid or refunded state stays at '6' and is queried again on
                // every run.
                string sqlStr = string.Format("select ID,TRANSACTIONID,TRADENO,FLAGPAYMENT,USER_ID,FEE,COINKINDID,COINNUM,FLAGPAYMENT from EL_BILLPAYMENT where FLAGCONFIRM='6'");
                DataTable dt_formal = DBHelper.ExecuteSelectCommand(sqlStr);
                decimal dePayFee = 0;
                DataTable resultDT = new DataTable();
                string flagPayment = "ZS_wxapp";
                for (int i = 0; i < dt_formal.Rows.Count; i++)
                {
                    string strUserID = dt_formal.Rows[i]["USER_ID"].ToString();
                    //订单id
                    string strPaymentID = dt_formal.Rows[i]["ID"].ToString();//不是微信交易号，是收银台表ID
                    //订单号
                    string strOrder = dt_formal.Rows[i]["TRADENO"].ToString();
                    //订单金额
                    dePayFee = Convert.ToDecimal(dt_formal.Rows[i]["FEE"]);
                    // coinNum stays text because it is spliced into the balance update and the
                    // coin flow insert; the mismatch branch replaces it with a value derived from
                    // the amount WeChat reports.
                    string coinNum = dt_formal.Rows[i]["COINNUM"].ToString();//金币数
                    string coinkind = dt_formal.Rows[i]["COINKINDID"].ToString();//金币类型
                    flagPayment = dt_formal.Rows[i]["FLAGPAYMENT"].ToString();

                    WxPayAPI.WxPayConfig wxPayConfig = new WxPayAPI.WxPayConfig(dt_formal.Rows[i]["FLAGPAYMENT"].ToString());

                    // The query goes by merchant trade number only, with an empty transaction id;
                    // only row 0 of the returned table is read, and an empty table skips this
                    // payment without any log.
                    resultDT = WxPayAPI.OrderQuery.Run("", strOrder);
                    if (resultDT.Rows.Count > 0)
                    {
                        // return_code reports whether the call itself went through; result_code
                        // and trade_state are read only when it is SUCCESS, otherwise return_msg
                        // is logged.
                        if (resultDT.Rows[0]["return_code"].ToString() == "SUCCESS")
                        {
                            string result_code = resultDT.Rows[0]["result_code"].ToString();//通信是否成功
                            List<string> listSql = new List<string>();
                            if (result_code == "SUCCESS")
                            {
                                // Only a paid order credits coins; any other trade_state under a
                                // successful result falls to the log-only branch below.
                                if (resultDT.Rows[0]["trade_state"].ToString() == "SUCCESS")
                                {
                                    string transaction_id = resultDT.Rows[0]["transaction_id"].ToString();//微信的交易号,可以从支付账号详情里面查到，可以核对
                                    // total_fee comes back in fen, so dividing by 100 gives yuan:
                                    // a total_fee of 1990 becomes 19.9, which equals a stored FEE
                                    // of 19.90 because decimal equality ignores trailing zeros.
                                    decimal payFee = Convert.ToDecimal(resultDT.Rows[0]["total_fee"]) / 100; //交易金额与微信查询一致
                                    string trade_state = resultDT.Rows[0]["trade_state"].ToString();//交易状态，SUCCESS—支付成功，REFUND—转入退款，NOTPAY—未支付，CLOSED—已关闭，REVOKED—已撤销，USERPAYING--用户支付中
                                    // Matching amounts confirm the row as '1' and credit the
                                    // stored COINNUM; a mismatch confirms it as '2' and credits
                                    // coins computed from the amount WeChat actually reports.
                                    if (dePayFee == payFee)
                                    {
                                        //修改收银表支付状态
                                        sqlStr = string.Format("update EL_BILLPAYMENT set TRANSACTIONID='{2}',TOTALFEE='{3}',FLAGCONFIRM='1',TRADE_STATE='{4}',TIMERECEIVE=SYSDATE where TRADENO='{0}' and ID='{1}'", strOrder, strPaymentID, transaction_id, dePayFee, trade_state);
                                        // The update is keyed on both TRADENO and ID so only this
                                        // payment row changes; TOTALFEE receives the stored FEE
                                        // and TRANSACTIONID the WeChat transaction id.
                                        listSql.Add(sqlStr);
                                        //金币
                                        sqlStr = string.Format("update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}'", strUserID, coinNum);
                                        // All statements for one order collect in listSql and go
                                        // to ExecuteNonQueryNum in one call: the confirmation, the
                                        // balance change, the coin flow row and the bill record.
                                        listSql.Add(sqlStr);
                                        //增加金币明细
                                        sqlStr = string.Format("insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)", strUserID, coinkind, coinNum, "用户充值");
                                        listSql.Add(sqlStr);
                                        //增加账单流水
                                        sqlStr = string.Format("insert into DS_BILLWATER (ID,FEE,USER_ID,SHOP_ID,TRANSACTIONID,FLAGTYPE,TRADENO,FLAGPAYMENT,BILLPAYMENT_ID,ORDERID,FLAGPLATFORM,BEIZHU,TIMECREATE) select max(cast(ID as decimal))+1,{0},{1},'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_BILLWATER", dePayFee, strUserID, "", transaction_id, "4", strOrder, flagPayment, strPaymentID, strOrder, "2", "用户充值");
                                        // The bill record's ID is one more than the largest
                                        // existing ID cast to decimal, computed inside the same
                                        // insert-select; FLAGTYPE is '4', FLAGPLATFORM '2',
                                        // SHOP_ID empty, and the trade number doubles as ORDERID.
                                        listSql.Add(sqlStr);

                                        // A result of zero or less is treated as failure; the
                                        // statements are joined with ';' and stored through both
                                        // setError and WriteLog so the exact SQL can be inspected.
                                        int flag = DBHelper.ExecuteNonQueryNum(listSql);
                                        if (flag <= 0)
                                        {
                                            var sqlstr = string.Join(";", listSql);
                                            setError("ZS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账成功，sql出错", sqlstr);

                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt_formal.Rows[i]["TRADENO"].ToString() + "该商户订单号未能成功对账，sql语句出错，交易金额正确----sqlStr:" + sqlstr);

                                        }
                                    }
                                    else
                                    {
                                        //修改收银表支付状态
                                        sqlStr = string.Format("update EL_BILLPAYMENT set TRANSACTIONID='{2}',TOTALFEE='{3}',FLAGCONFIRM='2',TRADE_STATE='{4}',TIMERECEIVE=SYSDATE where TRADENO='{0}' and ID='{1}'", strOrder, strPaymentID, transaction_id, payFee, trade_state);
                                        // TOTALFEE here records the WeChat amount rather than the
                                        // stored FEE, and FLAGCONFIRM '2' separates this outcome
                                        // from a clean match.
                                        listSql.Add(sqlStr);

                                        //如果金额与支付通道查询不一致，按服务器支付金额充值
                                        decimal decoinnum = payFee * uiMultiple;
                                        // Coins become the paid amount times the uiMultiple
                                        // member; with a payFee of 5 and a multiplier of 10 the
                                        // credit is 50, and decimal.ToString keeps any fractional
                                        // digits in the SQL text.
                                        coinNum = decoinnum.ToString();

                                        //金币
                                        sqlStr = string.Format("update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}'", strUserID, coinNum);
                                        listSql.Add(sqlStr);
                                        //增加金币明细
                                        sqlStr = string.Format("insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)", strUserID, coinkind, coinNum, "用户充值,金币数量是实际支付金额的10倍");
                                        listSql.Add(sqlStr);
                                        //增加账单流水
                                        sqlStr = string.Format("insert into DS_BILLWATER (ID,FEE,USER_ID,SHOP_ID,TRANSACTIONID,FLAGTYPE,TRADENO,FLAGPAYMENT,BILLPAYMENT_ID,ORDERID,FLAGPLATFORM,BEIZHU,TIMECREATE) select max(cast(ID as decimal))+1,{0},{1},'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_BILLWATER", payFee, strUserID, "", transaction_id, "4", strOrder, flagPayment, strPaymentID, strOrder, "2", "用户充值");
                                        // The bill record's FEE is payFee here, so it matches what
                                        // WeChat charged rather than the stored FEE.
                                        listSql.Add(sqlStr);

                                        // Unlike the matching branch, this one logs both when the
                                        // batch fails and when it succeeds, so every amount
                                        // discrepancy leaves a record.
                                        int flag = DBHelper.ExecuteNonQueryNum(listSql);
                                        if (flag <= 0)
                                        {
                                            var sqlstr = string.Join(";", listSql);
                                            setError("ZS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账成功，交易金额与微信查询订单金额不一致，sql出错", sqlstr);

                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt_formal.Rows[i]["TRADENO"].ToString() + "sql语句出错，交易金额正确-----sqlStr:" + sqlstr);

                                        }
                                        else
                                        {
                                            var sqlstr = string.Join(";", listSql);
                                            setError("ZS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账成功，交易金额与微信查询订单金额不一致，sql成功", sqlstr);

                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt_formal.Rows[i]["TRADENO"].ToString() + "交易金额与微信查询订单金额不一致-----sqlStr:" + sqlstr);

                                        }
                                    }
                                }
                                else if (result_code == "SUCCESS")
                                {
                                    setError("ZS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账成功,未对账发生退款等，订单状态：" + resultDT.Rows[0]["trade_state"].ToString(), "");

                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + strOrder + "查账成功,未对账发生退款等，订单状态：" + resultDT.Rows[0]["trade_state"].ToString());
                                }
                            }
                            else if (result_code == "FAIL")
                            {
                                // With result_code FAIL, err_code and err_code_des carry WeChat's
                                // reason; a result_code that is neither SUCCESS nor FAIL produces
                                // no log at all.
                                string err_code = resultDT.Rows[0]["err_code"].ToString();
                                string err_code_des = resultDT.Rows[0]["err_code_des"].ToString();
                                setError("ZS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账失败,错误代码：" + err_code, err_code_des);

                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + strOrder + "查账失败错误代码：" + err_code + "----" + err_code_des);
                            }
                        }
                        else
                        {
                            // A return_code other than SUCCESS means the request itself was
                            // rejected, so only return_msg is available to log.
                            var retMsg = resultDT.Rows[0]["return_msg"].ToString();
                            setError("DS", "TRADENO_" + strOrder, "wx_orderConfirmZS", "查账失败,错误代码：" + retMsg, retMsg);

                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + strOrder + "查账失败错误代码：" + retMsg);
                        }
                    }
                    // FEE is read again at the top of each iteration, so amounts never carry over
                    // between rows.
                    dePayFee = 0;


                }
            }
            catch (Exception ex)
            {
                // Only WriteLog records the exception here; setError is not called, unlike in
                // sendCode and CatchImage.
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /*****************
   * 与专家提问
   */
        public void EL_QuestionDoc()
        {

            string sel;
            DateTime dt = DateTime.Now;
            // The cutoff lies fifteen days before now and is formatted to match the to_date mask
            // in the query, so only pairings whose UPIMGTIME is at or before it and whose
            // ACCPTEDFLAG is still '0' are settled.
            string dtime = dt.AddDays(-15).ToString("yyyy-MM-dd HH:mm:ss");

            // Each selected row pairs one question with one doctor; a question sent to several
            // doctors yields several rows, handled one at a time.
            sel = string.Format("select QUESTIONID,DOCTORID,ACCPTEDFLAG,GIVENCOINNUM from EL_QUESDOC where ID<>0 and ACCPTEDFLAG='0' and UPIMGTIME<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", dtime);
            System.Data.DataTable dtAll = DBHelper.ExecuteSelectCommand(sel);
            //执行sql操作
            List<string> sqlList = new List<string>();//sql操作的List集合

            for (int i = 0; i < dtAll.Rows.Count; i++)
            {
                string questionID = dtAll.Rows[i]["QUESTIONID"].ToString();
                string doctorId = dtAll.Rows[i]["DOCTORID"].ToString();
                string COINNUM = dtAll.Rows[i]["GIVENCOINNUM"].ToString();

                //提问被批准
                //更新当前提问专家的金币,用sql直接判断是否超时未回答
                sel = string.Format("select count(1) from EL_QUESDOC where QUESTIONID='{0}' and DOCTORID<>'{1}' and ACCPTEDFLAG='0'", questionID, doctorId);
                // The count of other doctors still at '0' runs before this row's own update, while
                // earlier rows' batches have already run. For a question with stale doctors A and
                // B, A's count sees B pending (1) and leaves the question open; A is then set to
                // '3', so B's count returns 0 and the question is closed.
                string countStr = DBHelper.ExecuteScalar(sel);

                // A null or empty scalar leaves the question open; only an exact "0" sets ISOVER.
                if (!string.IsNullOrEmpty(countStr) && countStr == "0")
                {
                    sel = string.Format("update EL_QUESLIST set ISOVER='1' where ID='{0}' ", questionID);
                    sqlList.Add(sel);

                }

                // Moving the pairing to '3' takes it out of the '0' state, so it is not selected
                // again next run and no longer counts as pending for other doctors on the same
                // question.
                sel = string.Format("update EL_QUESDOC set ACCPTEDFLAG='3' where QUESTIONID='{0}' and DOCTORID='{1}'", questionID, doctorId);
                sqlList.Add(sel);

                //专家的金币
                sel = string.Format("update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}' ", doctorId, COINNUM);
                // GIVENCOINNUM is added to the DOCTORID user's balance, and the next insert
                // records the same amount as coin kind "15" with a remark built from the doctor
                // id.
                sqlList.Add(sel);

                //专家增加金币明细
                sel = string.Format("insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)", doctorId, "15", COINNUM, doctorId + "专家未及时回答，金币退回");
                sqlList.Add(sel);


                // Each row's statements run as their own batch, so a failing row is logged and the
                // loop continues with the next one.
                int flag = DBHelper.ExecuteNonQueryNum(sqlList);
                if (flag <= 0)
                {
                    string strErrorsql = string.Empty;
                    // The statements are joined with ';' for the log, in the same form string.Join
                    // gives in wx_orderConfirmZS.
                    for (int j = 0; j < sqlList.Count; j++)
                    {
                        var str = sqlList[j];
                        strErrorsql += str + ";";
                    }
                    setError("EL", "QUESTIONID_" + questionID, "EL_QuestionDoc", "找专家提问，sql运行失败", strErrorsql);
                    WriteLog.AddErrorLog("EL_QuestionDoc", "数据库操作出错：sql语句有：" + strErrorsql);
                }
                // sqlList is declared outside the loop, so without this clear every later batch
                // would re-run all earlier rows' statements and credit their coins again.
                sqlList.Clear();//清空
            }


        }
        public void EL_QuestionApprove()
        {

            string sel;
            DateTime dt = DateTime.Now;
            string dtime = dt.AddDays(-15).ToString("yyyy-MM-dd HH:mm:ss");

            // Every question at ISAPPROVED '2' is switched to '1' with one update per row.
            sel = string.Format("select ID from EL_QUESLIST where ID<>0 and ISAPPROVED='2' ");
            System.Data.DataTable dtAll = DBHelper.ExecuteSelectCommand(sel);

            for (int i = 0; i < dtAll.Rows.Count; i++)
            {
                var id = dtAll.Rows[i]["ID"].ToString();

                sel = string.Format("update EL_QUESLIST set ISAPPROVED='1' where ID='{0}'", id);
                // ExecuteNonQuery returns a bool here; false logs the single statement, and a row
                // whose update did not apply is still at '2' and is selected again next run.
                bool flag = DBHelper.ExecuteNonQuery(sel);
                if (!flag)
                {
                    setError("EL", "QUESTIONID_" + id, "EL_QuestionApprove", "审核通过问题，sql出错", sel);
                    WriteLog.AddErrorLog("EL_QuestionApprove", "数据库操作出错：sql语句有：" + sel);
                }
            }
        }
        public void EL_Professor()
        {
            // The threshold is strictly greater than 5000, so a user with exactly 5000 points is
            // not promoted; users already at USERTYPE '1' are selected again each run, and setting
            // the same value leaves them unchanged.
            string sel = "select USER_ID,USERPOINTNUM from T_USER where USERPOINTNUM>5000";
            System.Data.DataTable dtAll = DBHelper.ExecuteSelectCommand(sel);

            for (int i = 0; i < dtAll.Rows.Count; i++)
            {
                sel = string.Format("update T_USER set USERTYPE='1' where USER_ID='{0}'", dtAll.Rows[i]["USER_ID"].ToString());
                bool flag = DBHelper.ExecuteNonQuery(sel);
                if (!flag)
                {
                    // The error key is built from the user id, so failures for the same user share
                    // a key.
                    setError("EL", "USER_ID_" + dtAll.Rows[i]["USER_ID"].ToString(), "EL_Professor", "自动升级为农业达人，sql运行失败", sel);
                    WriteLog.AddErrorLog("EL_Professor", "--------数据库操作出错：sql语句有：" + sel);
                }
            }
        }

        /// <summary>
        /// 清除验证码
        /// </summary>
        public void sendCode()
        {
            try
            {
                // One cutoff an hour before now serves both tables, so both purge the same window.
                DateTime dtSj = DateTime.Now.AddHours(-1);

                //DS_SENDCODE
                bool flag = false;
                // Counting first means the delete runs only when there is something to remove; a
                // null, empty or "0" count skips it.
                string strSql = string.Format("select count(*) from DS_SENDCODE where JLH<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", dtSj.ToString("yyyy-MM-dd HH:mm:ss"));
                string countStr = DBHelper.ExecuteScalar(strSql);
                if (!string.IsNullOrEmpty(countStr) && countStr != "0")
                {
                    strSql = string.Format("delete from DS_SENDCODE where JLH<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", dtSj.ToString("yyyy-MM-dd HH:mm:ss"));
                    flag = DBHelper.ExecuteNonQuery(strSql);
                    if (!flag)
                    {

                        // The key carries the cutoff's hour as yyyyMMddHH, so failures within the
                        // same hour share a key.
                        setError("ALL", "sendCode_" + dtSj.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序，sql运行失败", strSql);

                        WriteLog.AddErrorLog("WxPayManager-sendCode", "DS_SENDCODE:删除失败，sql：" + strSql);

                    }

                }

                //T_SENDCODE
                countStr = "";
                // T_SENDCODE is handled independently, so a failed DS_SENDCODE delete still lets
                // this table be purged.
                strSql = string.Format("select count(*) from T_SENDCODE where JLH<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", dtSj.ToString("yyyy-MM-dd HH:mm:ss"));
                countStr = DBHelper.ExecuteScalar(strSql);
                if (!string.IsNullOrEmpty(countStr) && countStr != "0")
                {
                    strSql = string.Format("delete from T_SENDCODE where JLH<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", dtSj.ToString("yyyy-MM-dd HH:mm:ss"));
                    flag = DBHelper.ExecuteNonQuery(strSql);
                    if (!flag)
                    {
                        setError("ALL", "sendCode_" + dtSj.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序，sql运行失败", strSql);

                        WriteLog.AddErrorLog("WxPayManager-sendCode", "T_SENDCODE:删除失败，sql：" + strSql);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception ends the job; if it came from the first table, the second table is
                // not purged until the next run.
                setError("ALL", "sendCode_" + DateTime.Now.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序Exception错误", ex.ToString());

                WriteLog.AddErrorLog("WxPayManager-sendCode", ex);

            }
        }

        /// <summary>
        /// 缩略图生成
        /// </summary>
        public void CatchImage()
        {
            // The try covers all nine categories, so an exception thrown here, such as
            // Convert.ToDateTime on a malformed MaxTime setting, skips every category after it;
            // errors inside a single folder are caught in getImgFfmpeg and do not reach this
            // catch.
            try
            {

                SettingManager ser = new SettingManager();
                string ffmpegPath = ser.FfmpegPath;
                //分支视频
                string videoPath = ser.FileBranchPath;
                // Each category pairs a base path and a start date from SettingManager with its
                // video and thumbnail subfolder names and the ini key that userFfmpeg updates for
                // that category.
                DateTime maxTime = Convert.ToDateTime(ser.MaxTimeBranch);
                getImgFfmpeg(videoPath, "AddVideo/", "SuoLueImg/", maxTime, "MaxTimeBranch");

                //产品视频
                videoPath = ser.FileChanpinPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeChanPin);
                getImgFfmpeg(videoPath, "AddVideo/", "SuoLueImg/", maxTime, "MaxTimeChanPin");

                //三品一标视频
                videoPath = ser.FileAllInfoPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeAllInfo);
                getImgFfmpeg(videoPath, "AddVideo/", "SuoLueImg/", maxTime, "MaxTimeAllInfo");

                //果园视频
                videoPath = ser.FileGardenPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeGarden);
                // Garden videos sit under GardenVideo/ but share the SuoLueImg/ thumbnail folder
                // name, resolved under this category's own base path.
                getImgFfmpeg(videoPath, "GardenVideo/", "SuoLueImg/", maxTime, "MaxTimeGarden");

                //商品视频
                videoPath = ser.FileProductPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeProduct);
                // Product, standard, evaluation and appended-evaluation videos each use their own
                // video and thumbnail folder names.
                getImgFfmpeg(videoPath, "ProductVideo/", "ProductSuoLueImg/", maxTime, "MaxTimeProduct");

                //商品标准视频image2
                videoPath = ser.FileSPPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeSP);
                getImgFfmpeg(videoPath, "SP_Video/", "SP_VideoSuoLueImg/", maxTime, "MaxTimeSP");
                //商品评价视频
                videoPath = ser.FileSPEvaluatePath;
                maxTime = Convert.ToDateTime(ser.MaxTimeSPEvaluate);
                getImgFfmpeg(videoPath, "EvaluateVideo/", "EvaluateVideoSuoLueImg/", maxTime, "MaxTimeSPEvaluate");
                //商品追加视频
                string videoPathAdd = ser.FileSPEvaluateAddPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeSPEvaluateAdd);
                getImgFfmpeg(videoPathAdd, "EvaluateAddVideo/", "EvaluateAddVideoSuoLueImg/", maxTime, "MaxTimeSPEvaluateAdd");
                string videoPathZJ = ser.FileZJVideoPath;
                maxTime = Convert.ToDateTime(ser.MaxTimeZJVideo);
                // ZJVideo thumbnails go to ZJVideoCut/ under the ZJVideo base path.
                getImgFfmpeg(videoPathZJ, "ZJVideo/", "ZJVideoCut/", maxTime, "MaxTimeZJVideo");
            }
            catch (Exception ex)
            {
                setError("ZS", "CatchImage" + DateTime.Now.ToString("yyyyMMddHH"), "sendCode", "缩略图Exception错误", ex.ToString());
                WriteLog.AddErrorLog("缩略图", ex);
            }
        }

        //生成小图，视频地址，小图地址，大于时间戳的才创建图片
        private void getImg(string ffmpeg, string dir, string dirImg, DateTime maxTime, string flag)
        {
            // dirImg is used as a prefix for the jpg names, so it has to end with a path separator
            // for the images to land inside it.
            if (!Directory.Exists(dirImg))
            {
                Directory.CreateDirectory(dirImg);
            }
            //生成截图
            for (DateTime t = maxTime; t <= DateTime.Now; t = t.AddDays(1))
            {
                string path = string.Format("{0}*", t.ToString("yyyyMMdd"));
                FileInfo[] files = GetFileList(dir, path);

                foreach (FileInfo file in files)
                {
                    string newDir = dirImg + Path.GetFileNameWithoutExtension(file.FullName) + ".jpg";
                    // An existing thumbnail or a source that is already .jpg is skipped, so
                    // running over the same days again repeats no work.
                    if (!File.Exists(newDir) && System.IO.Path.GetExtension(file.Name) != ".jpg")
                    {
                        string size = "300*300";
                        System.Diagnostics.Process proc = new System.Diagnostics.Process();
                        proc.StartInfo.FileName = ffmpeg;//需要执行的命令
                        proc.StartInfo.UseShellExecute = false;  //是否使用操作系统shell启动
                        proc.StartInfo.CreateNoWindow = false;
                        // -y overwrites the output, -f image2 writes a still image, -t 0.9 limits
                        // the input read to under a second, and -s sets the output size from size.
                        proc.StartInfo.Arguments = " -i \"" + file.FullName + "\" -y -f image2 -t 0.9 -s " + size + " \"" + newDir + "\"";//参数 一秒截一张图
                        // ffmpeg is started without waiting; Dispose frees the Process object but
                        // leaves ffmpeg running, so the ini date below can be written before the
                        // image exists.
                        proc.Start();
                        proc.Dispose();

                        if (DateTime.Now >= t)
                        {
                            // Only the flags "Branch", "Chanpin", "All" and "Garden" map to ini
                            // keys; any other flag value still produces thumbnails but records no
                            // progress.
                            if (flag == "Branch")
                            {
                                ini.SetValue("Path", "MaxTimeBranch", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                            }
                            else if (flag == "Chanpin")
                            {
                                ini.SetValue("Path", "MaxTimeChanPin", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                            }
                            else if (flag == "All")
                            {
                                ini.SetValue("Path", "MaxTimeAllInfo", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                            }
                            else if (flag == "Garden")
                            {
                                ini.SetValue("Path", "MaxTimeGarden", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                            }
                        }
                    }
                }
            }
        }

        //生成小图，视频地址，小图地址，按年月日从后台依次截取，大于时间戳的才创建图片
        private void getImgFfmpeg(string ffmpeg, string videoPath, string videoDirName, string imgDirName, DateTime maxTime, string timeIni)
        {
            // Top-level folders are either four-character year folders holding year-month
            // subfolders, or year-month folders holding files directly; each is handled in its own
            // try, so a folder whose name makes Convert.ToInt32 throw is logged and the next one
            // is tried.
            DirectoryInfo[] dir = GetDirList(videoPath + videoDirName);
            for (int i = 0; i < dir.Length; i++)
            {
                try
                {
                    if (dir[i].Name.Length == 4)//年月日文件夹年月均为数字
                    {
                        // Year folders before maxTime's year are skipped entirely.
                        if (Convert.ToInt32(dir[i].Name) >= maxTime.Year)//获取大于等于年的文件夹
                        {
                            DirectoryInfo[] dirYear = GetDirList(videoPath + videoDirName + dir[i].Name);
                            for (int j = 0; j < dirYear.Length; j++)
                            {
                                if (Convert.ToInt32(dirYear[j].Name) >= Convert.ToInt32(maxTime.Year.ToString() + maxTime.Month.ToString()))
                                {
                                    string dirPath = string.Empty;
                                    dirPath = videoPath + videoDirName + dir[i].Name + "/" + dirYear[j].Name;
                                    // Appending "01" to the year-month folder name gives the first
                                    // of that month; for day2, AddDays(1 - Day) stays on day 1,
                                    // AddMonths(1) moves to the next month's first, and
                                    // AddDays(-1) steps back, so a 30-day month spans days 1 to
                                    // 30.
                                    DateTime day1 = DateTime.ParseExact(dirYear[j].Name + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                                    DateTime day2 = day1.AddDays(1 - day1.Day).AddMonths(1).AddDays(-1);
                                    // The range is clamped to start at maxTime when maxTime falls
                                    // within this month and to end at now for the current month,
                                    // so days already done and future days are not scanned.
                                    if (maxTime >= day1)//大于等于月第一天，小于当前日期
                                    {
                                        day1 = maxTime;
                                    }
                                    if (DateTime.Now <= day2)
                                    {
                                        day2 = DateTime.Now;
                                    }
                                    for (DateTime t = day1; t <= day2; t = t.AddDays(1))
                                    {
                                        string path = string.Format("{0}*", t.ToString("yyyyMMdd"));
                                        FileInfo[] files = GetFileList(dirPath, path);
                                        foreach (FileInfo file in files)
                                        {
                                            // Thumbnails mirror the year/month layout under
                                            // imgDirName, and the folder is created only when the
                                            // month has a matching file.
                                            if (!Directory.Exists(videoPath + imgDirName + dir[i].Name + "/" + dirYear[j].Name))
                                            {
                                                Directory.CreateDirectory(videoPath + imgDirName + dir[i].Name + "/" + dirYear[j].Name);
                                            }
                                            string dirImg = videoPath + imgDirName + dir[i].Name + "/" + dirYear[j].Name + "/" + Path.GetFileNameWithoutExtension(file.FullName) + ".jpg";
                                            // This overload passes its ffmpeg path on to the
                                            // five-argument userFfmpeg.
                                            userFfmpeg(ffmpeg, file.FullName, dirImg, maxTime, timeIni);

                                        }
                                    }
                                }
                            }
                        }
                    }
                    else//年月文件夹
                    {
                        // Here the top-level name itself is the year-month, and its files are
                        // scanned with the same clamped day range.
                        if (Convert.ToInt32(dir[i].Name) >= Convert.ToInt32(maxTime.Year.ToString() + maxTime.Month.ToString()))
                        {
                            string dirPath = videoPath + videoDirName + dir[i].Name;
                            DateTime day1 = DateTime.ParseExact(dir[i].Name + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                            DateTime day2 = day1.AddDays(1 - day1.Day).AddMonths(1).AddDays(-1);
                            if (maxTime >= day1)//大于等于月第一天，小于当前日期
                            {
                                day1 = maxTime;
                            }
                            if (DateTime.Now <= day2)
                            {
                                day2 = DateTime.Now;
                            }
                            for (DateTime t = day1; t <= day2; t = t.AddDays(1))
                            {
                                string path = string.Format("{0}*", t.ToString("yyyyMMdd"));
                                FileInfo[] files = GetFileList(dirPath, path);
                                foreach (FileInfo file in files)
                                {
                                    if (!Directory.Exists(videoPath + imgDirName + dir[i].Name))
                                    {
                                        Directory.CreateDirectory(videoPath + imgDirName + dir[i].Name);
                                    }
                                    string dirImg = videoPath + imgDirName + dir[i].Name + "/" + Path.GetFileNameWithoutExtension(file.FullName) + ".jpg";
                                    userFfmpeg(ffmpeg, file.FullName, dirImg, maxTime, timeIni);
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("getImgFfmpeg", ex);
                }

            }
        }

        //生成小图，视频地址，小图地址，按年月日从后台依次截取img2，大于时间戳的才创建图片
        private void getImgFfmpeg(string videoPath, string videoDirName, string imgDirName, DateTime maxTime, string timeIni)
        {
            // Same folder walk as the overload above, but month folders may hold nested
            // subfolders, and userFfmpeg reads the ffmpeg path from SettingManager instead of
            // receiving it.
            DirectoryInfo[] dir = GetDirList(videoPath + videoDirName);
            string dirAPath = string.Empty;
            string dirImgPath = string.Empty;
            for (int i = 0; i < dir.Length; i++)
            {
                try
                {
                    if (dir[i].Name.Length == 4)//年月日文件夹年月均为数字
                    {
                        if (Convert.ToInt32(dir[i].Name) >= maxTime.Year)//获取大于等于年的文件夹
                        {
                            DirectoryInfo[] dirYear = GetDirList(videoPath + videoDirName + dir[i].Name);
                            for (int j = 0; j < dirYear.Length; j++)
                            {
                                // Both sides are six-digit year-month numbers from yyyyMM, so
                                // comparing them by value orders them by month.
                                if (Convert.ToInt32(dirYear[j].Name) >= Convert.ToInt32(maxTime.ToString("yyyyMM")))
                                {
                                    // Subfolders of a month are handed to GetDirVideo first, all
                                    // using the month folder's name for their day range; the month
                                    // folder's own files follow.
                                    DirectoryInfo[] dirMonth = GetDirList(videoPath + videoDirName + dir[i].Name + "/" + dirYear[j].Name);
                                    if (dirMonth.Length > 0)
                                    {
                                        GetDirVideo(dirMonth, videoPath + videoDirName + dir[i].Name + "/" + dirYear[j].Name + "/", videoPath + imgDirName + dir[i].Name + "/" + dirYear[j].Name + "/", dirYear[j].Name, maxTime, timeIni);
                                    }
                                    // Both paths end with '/' because videoImg appends file names
                                    // to them directly.
                                    dirAPath = videoPath + videoDirName + dir[i].Name + "/" + dirYear[j].Name + "/";
                                    dirImgPath = videoPath + imgDirName + dir[i].Name + "/" + dirYear[j].Name + "/";
                                    videoImg(dirYear[j].Name, dirAPath, dirImgPath, maxTime, timeIni);
                                }
                            }
                        }
                    }
                    else//年月文件夹
                    {
                        if (Convert.ToInt32(dir[i].Name) >= Convert.ToInt32(maxTime.ToString("yyyyMM")))
                        {
                            // Year-month folders at the top level go straight to videoImg with the
                            // same path layout.
                            videoImg(dir[i].Name, videoPath + videoDirName + dir[i].Name + "/", videoPath + imgDirName + dir[i].Name + "/", maxTime, timeIni);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("getImgFfmpeg", ex);
                }

            }
        }

        //递归遍历子文件夹
        private void GetDirVideo(DirectoryInfo[] dirs, string dirPathVideo, string dirPathImage, string monthDir, DateTime maxTime, string timeIni)
        {
            // Depth-first: each subfolder's files are processed, then its own subfolders,
            // mirroring the layout under the image path; recursion stops at folders with no
            // subfolders, and monthDir stays the original month so every level scans the same
            // days.
            for (int i = 0; i < dirs.Length; i++)
            {

                //截视频
                string videoPath = dirPathVideo + "/" + dirs[i].Name + "/";
                string imgPath = dirPathImage + "/" + dirs[i].Name + "/";
                videoImg(monthDir, videoPath, imgPath, maxTime, timeIni);

                DirectoryInfo[] dirss = GetDirList(videoPath);
                GetDirVideo(dirss, videoPath, imgPath, monthDir, maxTime, timeIni);
            }

        }


        //生成缩略图
        private void videoImg(string monthDir, string videoPath, string imgPath, DateTime maxTime, string timeIni)
        {
            // monthDir has to be a yyyyMM string; ParseExact throws otherwise, which getImgFfmpeg
            // catches and logs, abandoning the rest of that top-level folder.
            DateTime day1 = DateTime.ParseExact(monthDir + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
            DateTime day2 = day1.AddDays(1 - day1.Day).AddMonths(1).AddDays(-1);
            if (maxTime >= day1)//大于等于月第一天，小于当前日期
            {
                day1 = maxTime;
            }
            if (DateTime.Now <= day2)
            {
                day2 = DateTime.Now;
            }
            // Each day's yyyyMMdd prefix selects that day's videos; the range comes from the
            // clamped month bounds worked out above.
            for (DateTime t = day1; t <= day2; t = t.AddDays(1))
            {
                string path = string.Format("{0}*", t.ToString("yyyyMMdd"));
                FileInfo[] files = GetFileList(videoPath, path);
                foreach (FileInfo file in files)
                {
                    // The image folder is created only once a matching video exists, so empty days
                    // leave no folders behind.
                    if (!Directory.Exists(imgPath))
                    {
                        Directory.CreateDirectory(imgPath);
                    }
                    string dirImg = imgPath + Path.GetFileNameWithoutExtension(file.FullName) + ".jpg";
                    userFfmpeg(file.FullName, dirImg, maxTime, timeIni);
                }
            }
        }

        //ffmpeg截取，并判断旋转角度
        private void userFfmpeg(string filePath, string dirImgPath, DateTime maxTime, string timeIni)
        {
            // An existing thumbnail or a .jpg source is skipped, which keeps reruns over already
            // covered days cheap.
            if (!File.Exists(dirImgPath) && System.IO.Path.GetExtension(filePath) != ".jpg")
            {
                SettingManager ser = new SettingManager();
                string myFfmpegPath = ser.FfmpegPath;

                // The full-size frame goes to a parallel tree where every "Upload" in the path
                // becomes "UploadCut", keeping it apart from the 300×300 thumbnail.
                string filePathCut = dirImgPath.Replace("Upload", "UploadCut");
                string dirPath = Path.GetDirectoryName(filePathCut);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                int width = 0;
                int height = 0;
                int rotate = 0;
                // A zero width or height means no video stream line was matched, so no frame is
                // taken and the progress date is not advanced for this file.
                GetMovWidthAndHeight(myFfmpegPath, filePath, out width, out height, out rotate);
                if (width == 0 || height == 0)
                {
                    return;
                }
                if (rotate == 90 || rotate == 270)//竖屏拍摄，
                {
                    int wid = width;
                    width = height;
                    height = wid;
                }
                // Width and height become the -s value, so 1280 and 720 give "1280*720".
                string size = width + "*" + height;
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = myFfmpegPath;//需要执行的命令
                proc.StartInfo.UseShellExecute = false;  //是否使用操作系统shell启动
                proc.StartInfo.CreateNoWindow = false;
                proc.StartInfo.Arguments = " -i \"" + filePath + "\" -y -f image2 -t 0.9 -s " + size + " \"" + filePathCut + "\"";//参数 一秒截一张图
                proc.Start();
                // Unlike getImg, this waits for ffmpeg to exit so the frame exists before KiRotate
                // and MakeThumbnail read it.
                proc.WaitForExit();
                proc.Dispose();

                KiRotate(filePathCut, 360 - rotate);//根据拍摄信息旋转
                System.Threading.Thread.Sleep(2000);
                //截取图片
                PictureCut.MakeThumbnail(filePathCut, dirImgPath, 300, 300);

                // The first eight characters of the video's file name are parsed as yyyyMMdd;
                // files found through videoImg's day prefix satisfy this, and a shorter or
                // non-date name throws into getImgFfmpeg's catch.
                DateTime videoDay = DateTime.ParseExact(Path.GetFileName(filePath).Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                // Progress is stored as the video's own day at midnight, and only when that day is
                // not earlier than this run's start date.
                if (videoDay >= maxTime)
                {
                    ini.SetValue("Path", timeIni, videoDay.ToString("yyyy-MM-dd 00:00:00"));
                }
            }
        }

        //ffmpeg截取
        private void userFfmpeg(string ffmpeg, string filePath, string dirImgPath, DateTime maxTime, string timeIni)
        {
            // Same steps as the overload above without the rotation step, using the ffmpeg path
            // passed in.
            if (!File.Exists(dirImgPath) && System.IO.Path.GetExtension(filePath) != ".jpg")
            {
                string filePathCut = dirImgPath.Replace("Upload", "UploadCut");
                string dirPath = Path.GetDirectoryName(filePathCut);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                int width = 0;
                int height = 0;
                int rotate = 0;
                // Zero width or height returns early, so no frame, thumbnail or progress update is
                // made for that file.
                GetMovWidthAndHeight(ffmpeg, filePath, out width, out height, out rotate);
                if (width == 0 || height == 0)
                {
                    return;
                }
                string size = width + "*" + height;
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = ffmpeg;//需要执行的命令
                proc.StartInfo.UseShellExecute = false;  //是否使用操作系统shell启动
                proc.StartInfo.CreateNoWindow = false;
                proc.StartInfo.Arguments = " -i \"" + filePath + "\" -y -f image2 -t 0.9 -s " + size + " \"" + filePathCut + "\"";//参数 一秒截一张图
                proc.Start();
                proc.WaitForExit();
                proc.Dispose();

                //截取图片
                PictureCut.MakeThumbnail(filePathCut, dirImgPath, 300, 300);

                // Records today's date rather than the video's day, so after any new thumbnail the
                // next run for this category starts from today.
                if (DateTime.Now >= maxTime)
                {
                    ini.SetValue("Path", timeIni, DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                }
            }
        }

        /// <summary>
        /// 执行命令行,有返回程序
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        /// <param name="error"></param>
        public void ExecuteCommand(string command, out string output, out string error)
        {
            try
            {

                ProcessOutputCollector collector = new ProcessOutputCollector();
                var process = new System.Diagnostics.Process();
                // command is the program path itself and no Arguments are set, so the program runs
                // without parameters.
                process.StartInfo.FileName = command;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                // The collector fields are reset before the asynchronous line reads begin, so only
                // this process's output reaches them.
                process.Start();

                collector.outputData = string.Empty;
                collector.errorData = string.Empty;

                process.OutputDataReceived += collector.OnOutputReceived;
                process.ErrorDataReceived += collector.OnErrorReceived;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // With asynchronous reads redirected, the parameterless WaitForExit also waits for
                // both streams to reach end of file, so the collector holds all output when it is
                // read below.
                process.WaitForExit();
                process.Close();
                output = collector.outputData;
                error = collector.errorData;
            }
            catch (Exception ex)
            {
                // On failure output is null and error holds only the exception message.
                output = null;
                error = ex.Message;
            }

        }

        /// <summary>
        /// ffmpeg读取视频截图的宽、高，读不到时为0；ffmpeg截图时已按旋转信息转正，宽高为转正后的，旋转角度为0
        /// </summary>
        private void GetMovWidthAndHeight(string ffmpeg, string videoPath, out int width, out int height, out int rotate)
        {
            // The outputs start at 0 so callers see 0 whenever no size is found; rotate is never
            // changed afterwards.
            width = 0;
            height = 0;
            rotate = 0;
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = ffmpeg;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            // Given only an input, ffmpeg prints the stream description to standard error and
            // exits, so only stderr is redirected and read.
            proc.StartInfo.Arguments = " -i \"" + videoPath + "\"";
            proc.Start();
            // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a full
            // pipe buffer.
            string info = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            proc.Dispose();

            // Takes the first video stream line and its first WxH pair of 2 to 5 digits each:
            // "1920x1080" gives width 1920 and height 1080.
            var size = System.Text.RegularExpressions.Regex.Match(info, @"Stream #.*Video:.*?\b(\d{2,5})x(\d{2,5})\b");
            if (size.Success)
            {
                width = Convert.ToInt32(size.Groups[1].Value);
                height = Convert.ToInt32(size.Groups[2].Value);
            }
            //旋转拍摄的视频：displaymatrix: rotation of -90.00 degrees
            var matrix = System.Text.RegularExpressions.Regex.Match(info, @"rotation of (-?\d+(\.\d+)?) degrees");
            // The rotation is rounded and its absolute value taken mod 180, so -90 and 270 both
            // give 90 and trigger the swap while 180 does not; the 1920x1080 example with
            // "rotation of -90.00 degrees" reports width 1080 and height 1920.
            if (matrix.Success && Math.Abs((int)Math.Round(double.Parse(matrix.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))) % 180 == 90)
            {
                int wid = width;
                width = height;
                height = wid;
            }
        }

        /// <summary>
        /// 图片按角度（90的倍数）顺时针旋转，覆盖原图
        /// </summary>
        private void KiRotate(string imagePath, int angle)
        {
            System.Drawing.RotateFlipType type;
            // The angle is first brought into 0–359, so -90 becomes 270 and 360 becomes 0;
            // anything other than 90, 180 or 270 returns with the file untouched.
            switch ((angle % 360 + 360) % 360)
            {
                case 90:
                    type = System.Drawing.RotateFlipType.Rotate90FlipNone;
                    break;
                case 180:
                    type = System.Drawing.RotateFlipType.Rotate180FlipNone;
                    break;
                case 270:
                    type = System.Drawing.RotateFlipType.Rotate270FlipNone;
                    break;
                default:
                    return;
            }
            System.Drawing.Bitmap bitmap;
            // The image is copied into a new Bitmap and the original disposed before saving,
            // because Image.FromFile keeps the file locked and saving over it while open would
            // fail.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(imagePath))
            {
                bitmap = new System.Drawing.Bitmap(image);
            }
            bitmap.RotateFlip(type);
            // Saves as JPEG over the same path whatever the source format was.
            bitmap.Save(imagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
            bitmap.Dispose();
        }
    }
}
