/*
 * Holds the shared fields and helpers of WxPayManager, the partial class whose card and payment
 * jobs are in WxPayManager.Payments.cs, together with two bulk rewrite jobs over the user tables.
 * RSAKeyZS and MD5Salt walk their tables row by row, rewriting keys or password hashes; a failure
 * on one row is logged and the loop moves on. setError writes one record per sign and method per
 * day to ALL_ERRORLOG, BulkToDB streams a DataTable into an Oracle table, GenerateString draws
 * random characters from a given alphabet, and the regex helpers validate mobile numbers, amounts
 * and counts.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;
using Oracle.DataAccess.Client;
using Mydb;
using ZHWYKJ.Tool;

namespace DataRun
{
    /// <summary>
    /// 微信支付 管理类
    /// </summary>
    public partial class WxPayManager
    {
        // 数据库所在地址
        iniFile ini = new iniFile(Application.StartupPath + @"\setting.ini");        
        // 是否有 分数/元
        public int uiMultiple = 100;
        // 订单 被取消的 时间（小时）
        private int ORDER_CANCEL_HOUR = 24;
        // 订单 被退款的 时间：设置时间5天前生成的被取消订单
        private int ORDER_REFUND_DAY = 5;
        // 默认全部可选字符                                                                    
        private string ALLCHAR_INT = "0123456789";
        // 默认全部可选字符        
        private string ALLCHAR_INT_LOWER = "0123456789abcdefghijkmnopqrstuvwxyz";
        // 默认全部可选字符        
        private string ALLCHAR = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// 替RSA密码
        /// </summary>
        public void RSAKeyZS()
        {
            // Every T_USER row gets a fresh key pair that overwrites the keys it had before.
            string sql0 = "select USER_ID from T_USER";
            DataTable dt1 = DBHelper.ExecuteSelectCommand(sql0);

            string userId = string.Empty;
            string PrivateKey = string.Empty;
            string PublicKey = string.Empty;
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                try
                {
                    // Key generation and format conversion happen inside the per-row try, so a
                    // failure costs only that user's update.
                    RSAKey rsaKey = SecurityManager.RSAGenerateKeysDotNet();
                    //php 接收 私钥的话 java的 私钥是pkcs8格式。
                    PrivateKey = SecurityManager.RSAPrivateKeyXmlToPkcs8(rsaKey.PrivateKey);
                    //将公钥转换成Java的格式
                    PublicKey = SecurityManager.RSAPublicKeyDotNet2Java(rsaKey.PublicKey);

                    userId = dt1.Rows[i]["USER_ID"].ToString();
                    sql0 = "update T_USER set PRIVATEKEY=:PRIVATEKEY, PUBLICKEY=:PUBLICKEY where USER_ID=:USERID";
                    OracleParameter[] keyParams = new OracleParameter[]
                    {
                        new OracleParameter(":PRIVATEKEY", PrivateKey),
                        new OracleParameter(":PUBLICKEY", PublicKey),
                        new OracleParameter(":USERID", userId)
                    };

                    // A false result is recorded and the loop moves on to the next user.
                    bool blag = DBHelper.ExecuteNonQuery(sql0, keyParams);
                    if (!blag)
                    {
                        setError("DS", "ID" + userId, "RSAKey", "sql出错", "sql:" + sql0);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错：sql:" + sql0);
                    }
                } 
                catch (Exception ex) 
                {
                    // This sign is "ID_" + userId while the branch above uses "ID" + userId, so
                    // setError counts them as different errors.
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "sql:" + sql0);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
        }


        /// <summary>
        /// 为密码增加salt（PBKDF2）
        /// </summary>
        public void MD5Salt()
        {
            // Rewrites passwords in T_USER, DS_USER and T_MANAGER in that order, each with the
            // same per-row pattern.
            string sql0 = "select USER_ID,PASSWORD from T_USER";
            DataTable dt1 = DBHelper.ExecuteSelectCommand(sql0);

            string userId = string.Empty;
            string strPassword = string.Empty;
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                try
                {
                    strPassword = dt1.Rows[i]["PASSWORD"].ToString();
                    // 增加密匙
                    string salt = SecurityManager.GenerateString(16); // 16位密匙
                    // Each row gets its own 16-character salt, and only the value returned by
                    // MD5EncryptSalt is written back. Running the job again hashes the stored
                    // value a second time.
                    strPassword = SecurityManager.MD5EncryptSalt(strPassword, salt);
                    
                    userId = dt1.Rows[i]["USER_ID"].ToString();
                    sql0 = "update T_USER set PASSWORD=:PWD where USER_ID=:USERID";
                    OracleParameter[] pwdParams = new OracleParameter[]
                    {
                        new OracleParameter(":PWD", strPassword),
                        new OracleParameter(":USERID", userId)
                    };

                    bool blag = DBHelper.ExecuteNonQuery(sql0, pwdParams);
                    if (!blag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "sql:" + sql0);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错：sql:" + sql0);
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "sql:" + sql0);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }


            // Second pass over DS_USER, keyed by ID instead of USER_ID.
            sql0 = "select ID,PASSWORD from DS_USER";
            dt1 = DBHelper.ExecuteSelectCommand(sql0);

            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                try
                {
                    strPassword = dt1.Rows[i]["PASSWORD"].ToString();
                    // 增加密匙
                    string salt = SecurityManager.GenerateString(16); // 16位密匙
                    strPassword = SecurityManager.MD5EncryptSalt(strPassword, salt);

                    userId = dt1.Rows[i]["ID"].ToString();
                    sql0 = "update DS_USER set PASSWORD=:PWD where ID=:ID";
                    OracleParameter[] pwdParams = new OracleParameter[]
                    {
                        new OracleParameter(":PWD", strPassword),
                        new OracleParameter(":ID", userId)
                    };

                    bool blag = DBHelper.ExecuteNonQuery(sql0, pwdParams);
                    if (!blag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "sql:" + sql0);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错：sql:" + sql0);
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "sql:" + sql0);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }


            // Third pass over T_MANAGER.
            sql0 = "select USER_ID,PASSWORD from T_MANAGER";
            dt1 = DBHelper.ExecuteSelectCommand(sql0);

            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                try
                {
                    strPassword = dt1.Rows[i]["PASSWORD"].ToString();
                    // 增加密匙
                    string salt = SecurityManager.GenerateString(16); // 16位密匙
                    strPassword = SecurityManager.MD5EncryptSalt(strPassword, salt);

                    userId = dt1.Rows[i]["USER_ID"].ToString();
                    sql0 = "update T_MANAGER set PASSWORD=:PWD where USER_ID=:USERID";
                    OracleParameter[] pwdParams = new OracleParameter[]
                    {
                        new OracleParameter(":PWD", strPassword),
                        new OracleParameter(":USERID", userId)
                    };

                    bool blag = DBHelper.ExecuteNonQuery(sql0, pwdParams);
                    if (!blag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "sql:" + sql0);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错：sql:" + sql0);
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "sql:" + sql0);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
        }

        /// <summary>
        /// 正则表达式 判断手机号
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private bool IsMobilePhone(string input)
        {
            // Optional leading 0, then one of the listed prefixes, then eight digits: "13"
            // followed by nine digits matches, while a number starting "144" does not.
            Regex regex = new Regex("^0?(13[0-9]|15[012356789]|17[013678]|18[0-9]|14[57]|16[0-9])[0-9]{8}$");
            return regex.IsMatch(input);
        }

        private FileInfo[] GetFileList(string dirPath, string searchPattern)
        {
            // A missing directory gives an empty array instead of an exception.
            FileInfo[] fileInfo = new FileInfo[0];
            if (!Directory.Exists(dirPath))
            {
                return fileInfo;
            }
            DirectoryInfo Rootdir = new DirectoryInfo(dirPath);
            fileInfo = Rootdir.GetFiles(searchPattern);
            return fileInfo;
        }

        private DirectoryInfo[] GetDirList(string dirPath)
        {
            // Creates a missing directory, so the call then returns an empty array.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            DirectoryInfo Rootdir = new DirectoryInfo(dirPath);
            DirectoryInfo[] fileInfo = Rootdir.GetDirectories();
            return fileInfo;
        }


        /// <summary>
        /// 把错误写入Oracle数据库。如：猜拳大赛，批量赛满时
        /// </summary>
        /// <param name="erroType">错误类型</param>
        /// <param name="errorMethod">错误方法</param>
        /// <param name="errorMsg">错误信息</param>
        /// <param name="errorDetail">异常</param>
        private void setError(string erroType, string errorSign, string errorMethod, string errorMsg, string errorDetail)
        {
            // 写入前查找是否有一样的，用户id
            DateTime localDate = DateTime.Now;
            // The duplicate check looks back 24 hours from now.
            DateTime dt = localDate.AddDays(-1);
            string vTIMECREATE = dt.ToString("yyyy-MM-dd HH:mm:ss");

            // Single quotes are doubled so that values containing an apostrophe stay inside the
            // SQL literals; only open entries (ERRORFLAG '0') are counted.
            string _sqlS = string.Format("select count(1) from ALL_ERRORLOG where ERRORMETHOD='{0}' and ERRORSIGN='{1}' and ERRORFLAG='0' and TIMECREATE>=to_date('{2}','YYYY-MM-dd HH24:MI:SS')",
                (errorMethod ?? string.Empty).Replace("'", "''"), (errorSign ?? string.Empty).Replace("'", "''"), vTIMECREATE);

            string _iResult = DBHelper.ExecuteScalar(_sqlS);
            // Inserts only when no matching entry exists; a second report of the same sign and
            // method within 24 hours is dropped.
            if (string.IsNullOrEmpty(_iResult) || _iResult == "0")
            {
                // 时间为类型
                DateTime localDate1 = DateTime.Now;
                vTIMECREATE = localDate1.ToString("yyyy-MM-dd HH:mm:ss");
                _sqlS = "insert into ALL_ERRORLOG (ERRORTYPE,ERRORMETHOD,ERRORMSG,ERRORDETAIL,ERRORSIGN,ERRORFLAG,TIMECREATE) values " +
                    "(:ERRORTYPE,:ERRORMETHOD,:ERRORMSG,:ERRORDETAIL,:ERRORSIGN,:ERRORFLAG,to_date(:TIMECREATE,'YYYY-MM-dd HH24:MI:SS'))";

                OracleParameter[] overParams = new OracleParameter[]
                {   
                    new OracleParameter(":ERRORTYPE", erroType),// 错误类型
                    new OracleParameter(":ERRORMETHOD", errorMethod),// 错误方法
                    new OracleParameter(":ERRORMSG", errorMsg),// 错信息
                    new OracleParameter(":ERRORDETAIL", errorDetail),// 错误详细
                    new OracleParameter(":ERRORSIGN", errorSign),// 错误标志
                    new OracleParameter(":ERRORFLAG","0"),// 错误标志
                    new OracleParameter(":TIMECREATE", vTIMECREATE)// 时间
                };

                // The insert result is not checked, so a failure to log is silent.
                DBHelper.ExecuteNonQuery(_sqlS, overParams);
            }
        }
      


        /// <summary>
        /// 快速批量插入数据
        /// </summary>
        /// <param name="dt">数据</param>
        /// <param name="targetTable">要插入的表</param>
        /// <param name="colDt">数据表的列</param>
        /// <param name="colTable">数据库的列名称</param>
        /// <returns></returns>
        public bool BulkToDB(DataTable dt, string targetTable, string[] colDt, string[] colTable)
        {
            string sqlConn = DBHelper.ConnectionString;

            OracleConnection ocn = new OracleConnection(sqlConn);
            // The bulk copy gets its own connection string; UseInternalTransaction runs each batch
            // in its own transaction.
            OracleBulkCopy bulkCopy = new OracleBulkCopy(sqlConn, OracleBulkCopyOptions.UseInternalTransaction);
            //// 超时设置
            bulkCopy.BulkCopyTimeout = 260;
            bulkCopy.DestinationTableName = targetTable;
            // With the batch size equal to the row count, the whole table is one batch and is
            // committed or rolled back together.
            bulkCopy.BatchSize = dt.Rows.Count;// 大小
            // Maps colDt[i] to colTable[i] by position, so colTable must be at least as long as
            // colDt.
            for (int i = 0; i < colDt.Length; i++)
            {
                bulkCopy.ColumnMappings.Add(colDt[i], colTable[i]);
            }

            try
            {
                ocn.Open();
                // 写入DataTable 前为可以对dt数据作处理
                if (dt != null && dt.Rows.Count != 0)
                {
                    // An empty table writes nothing and still returns true.
                    bulkCopy.WriteToServer(dt);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown to the caller after the finally block closes both
                // objects.
                throw ex;
            }
            finally
            {
                ocn.Close();
                if (bulkCopy != null)
                    bulkCopy.Close();
            }
            // Reached only when no exception was thrown.
            return true;
        }
        /// <summary>
        /// 获取一个随机数
        /// </summary>
        /// <param name="length">长度</param>
        /// <param name="allChar">可选字符</param>
        /// <returns>指定长度的随机字符串</returns> 
        public string GenerateString(int length, string allChar)
        {
            // Draws four bytes from the cryptographic generator for each character.
            StringBuilder sb = new StringBuilder();
            using (RNGCryptoServiceProvider ran = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    ran.GetBytes(buffer);
                    // The bytes become an unsigned integer reduced modulo the alphabet length:
                    // 4294967295 % 10 = 5 picks '5' from ALLCHAR_INT. An empty alphabet divides by
                    // zero.
                    sb.Append(allChar[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)allChar.Length)]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 是否为数字 是否包含0 ,且小鼠二位球
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public bool IsNumericTwo(string input, bool isZero)
        {
            // Null or empty input is rejected before any pattern is tried.
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            Regex regex;
            if (isZero)
            {
                // With isZero, "0", "12.5" and "12.34" pass, while "12.345" and "1." fail.
                regex = new Regex("^[0-9]+(\\.[0-9]{1,2})?$"); // 小鼠2位
            }
            else
            {
                // 大于0
                regex = new Regex("^([1-9]\\d*(\\.[0-9]{1,3})?|0\\.[1-9][0-9]{0,2}|0\\.0[1-9][0-9]{0,1}?|0\\.00[1-9])$"); // 大于0小鼠3位
            }
            // Without isZero, "0.001" and "5.125" pass, while "0", "0.000" and "05" fail.
            return regex.IsMatch(input);
        }

        /// <summary>
        /// 是否为数字 是否包含0 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public bool IsNumeric(string input, bool isZero)
        {
            // Null or empty input is rejected before any pattern is tried.
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            Regex regex;
            if (isZero)
            {
                // Accepts "0" or a whole number without a leading zero; "007" fails.
                regex = new Regex("^(0|[1-9]\\d*)$");
            }
            else
            {
                // Positive whole numbers only: "20" passes, while "0" and "020" fail.
                regex = new Regex("^[1-9]\\d*$");
            }
            return regex.IsMatch(input);
        }

    }

}
