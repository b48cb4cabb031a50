/*
 * Runs SQL against the Oracle server named in setting.ini. Each call builds the connection string
 * afresh, opens its own connection and disposes it before returning, so no connection or
 * transaction is shared between calls. Every command is made by CreateCommand, which binds
 * parameters by name. Selects fill a DataTable and scalars come back as text. A single statement
 * reports whether any row changed, and a list of statements runs in one transaction that is rolled
 * back on the first failure. The refund insert holds a table lock, so no other connection can
 * insert between its insert and its read of max(ID).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Oracle.DataAccess.Client;

namespace Mydb
{
    /// <summary>
    /// Oracle 数据库操作类
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// 连接字符串（setting.ini 的数据库设置）
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                // A new SettingManager is made on every read of this property. Only host, service
                // name, user and password come from it; port 1521 and a dedicated server are fixed
                // in the descriptor.
                SettingManager sm = new SettingManager();
                return string.Format(@"Data Source=(DESCRIPTION =  
                                                                    (ADDRESS_LIST =  
                                                                      (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = 1521))  
                                                                    )  
                                                                    (CONNECT_DATA =  
                                                                      (SERVICE_NAME = {1})  
                                                                      (SERVER = DEDICATED)
                                                                    )
                                                                  );User Id={2};Password={3};", sm.ServerIP, sm.ServerName, sm.UserName, sm.UserPass);
            }
        }

        private static OracleCommand CreateCommand(OracleConnection conn, string sql, OracleParameter[] parameters)
        {
            OracleCommand cmd = new OracleCommand(sql, conn);
            // Parameters are matched to placeholders such as :id by their names, not by their
            // position in the array, so callers may pass them in any order.
            cmd.BindByName = true;
            // A null array means the statement has no placeholders and nothing is bound.
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            return cmd;
        }

        public static DataTable ExecuteSelectCommand(string sql)
        {
            return ExecuteSelectCommand(sql, null);
        }

        public static DataTable ExecuteSelectCommand(string sql, OracleParameter[] parameters)
        {
            // The connection is closed when this block ends, but the returned DataTable holds its
            // rows in memory and stays usable.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                DataTable dt = new DataTable();
                using (OracleCommand cmd = CreateCommand(conn, sql, parameters))
                using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
        }

        /// <summary>
        /// 第一行第一列，没有或为空时返回""
        /// </summary>
        public static string ExecuteScalar(string sql)
        {
            // Unlike ExecuteNonQuery, errors here are not caught or logged; they reach the caller.
            // No parameters can be passed.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (OracleCommand cmd = CreateCommand(conn, sql, null))
                {
                    object value = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when the query returns no row, and DBNull.Value
                    // when the first column is NULL. Both become "", so select max(x) on an empty
                    // table also yields "".
                    return value == null || value == DBNull.Value ? string.Empty : value.ToString();
                }
            }
        }

        public static bool ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, null);
        }

        /// <summary>
        /// 有记录被修改时返回true
        /// </summary>
        public static bool ExecuteNonQuery(string sql, OracleParameter[] parameters)
        {
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    conn.Open();
                    // The affected-row count is turned into a flag: an update that matches no row
                    // gives false, the same result as a failed statement.
                    return CreateCommand(conn, sql, parameters).ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the SQL text and the message, and false is returned
                // instead of the exception being thrown.
                WriteLog.AddErrorLog("DBHelper-ExecuteNonQuery", sql + "----" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 事务执行，返回修改的记录数之和，出错时回滚并返回0
        /// </summary>
        public static int ExecuteNonQueryNum(List<string> sqls)
        {
            // Each statement is paired with null parameters so that both overloads share
            // ExecuteTransaction.
            return ExecuteTransaction(sqls.Select(sql => new KeyValuePair<string, OracleParameter[]>(sql, null)));
        }

        /// <summary>
        /// A Dictionary cannot hold the same SQL text twice, so one statement cannot run twice with
        /// different parameters in one call. Statements run in the dictionary's enumeration order.
        /// </summary>
        public static int ExecuteNonQueryNum(Dictionary<string, OracleParameter[]> sqls)
        {
            return ExecuteTransaction(sqls);
        }

        private static int ExecuteTransaction(IEnumerable<KeyValuePair<string, OracleParameter[]>> sqls)
        {
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                OracleTransaction tran = conn.BeginTransaction();
                // Kept outside the try so the catch can log the statement that failed.
                string sql = string.Empty;
                try
                {
                    int num = 0;
                    foreach (KeyValuePair<string, OracleParameter[]> item in sqls)
                    {
                        sql = item.Key;
                        // The counts are summed: inserting 1 row and then updating 3 rows gives 4.
                        // An empty list commits nothing and returns 0, the same value as a
                        // failure.
                        num += CreateCommand(conn, sql, item.Value).ExecuteNonQuery();
                    }
                    tran.Commit();
                    return num;
                }
                catch (Exception ex)
                {
                    // Rolls back every statement of the list run so far, so none of the earlier
                    // ones stay.
                    tran.Rollback();
                    WriteLog.AddErrorLog("DBHelper-ExecuteNonQueryNum", sql + "----" + ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// 插入退款记录，返回新记录的ID（锁表到提交，其间别的连接插不进记录）
        /// </summary>
        public static void ExecuteNonQueryRefund(string sql, ref string refundId)
        {
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                OracleTransaction tran = conn.BeginTransaction();
                // The lock is taken before the insert and held until Commit, so no other session
                // can add a row with a larger ID before max(ID) is read. Nothing here catches
                // errors: on a failure the exception reaches the caller, refundId keeps its old
                // value and nothing is committed.
                CreateCommand(conn, "lock table DS_BILLREFUND in exclusive mode", null).ExecuteNonQuery();
                CreateCommand(conn, sql, null).ExecuteNonQuery();
                refundId = CreateCommand(conn, "select max(ID) from DS_BILLREFUND", null).ExecuteScalar().ToString();
                tran.Commit();
            }
        }
    }
}
