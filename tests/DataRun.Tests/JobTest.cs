/*
 * Base for tests that run DataRun.exe end to end under mono against a PostgreSQL test database.
 * The static constructor rewrites setting.ini once, pointing the database and both API hosts at
 * the test targets. Each test's constructor then resets the tables and gateway files. All tests
 * share one database, one setting.ini and one set of files, and the assembly attribute runs them
 * one at a time. Tests seed data with Exec, Gateway and WebApi, run the program with Run, and
 * check the results with Rows, Scalar, the gateway files and WebApiLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;
using ZHWYKJ.Tool;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataRun.Tests
{
    /// <summary>
    /// Each test starts on empty tables of the tests' database (datarun_test, made by stubs/oracle-standin.sh) with no
    /// gateway records, and runs the jobs as a user does: mono DataRun.exe in this folder, beside setting.ini.
    /// </summary>
    public abstract class JobTest
    {
        protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Port 1521 matches the port fixed in DBHelper's descriptor, so these helpers read the
        /// same database the program writes.
        /// </summary>
        protected const string Connection = "Host=127.0.0.1;Port=1521;Username=datarun;Password=datarun;Database=datarun_test";
        private static Process webApi;
        protected static readonly List<string> WebApiLog = new List<string>();

        static JobTest()
        {
            // This runs once, before the first test. It writes the setting.ini that DataRun.exe
            // reads from this folder, and the stub maps ServerName, the Oracle service name, to
            // the PostgreSQL database name.
            iniFile ini = new iniFile(Path.Combine(Dir, "setting.ini"));
            ini.SetValue("DB", "ServerName", "datarun_test");
            ini.SetValue("Api", "WeChatApiHost", "http://127.0.0.1:18602");
            ini.SetValue("Api", "TranApiHost", "http://127.0.0.1:18602");
        }

        protected JobTest()
        {
            // A DO block loops over the tables of schema public and truncates each one, so rows
            // are removed while the tables themselves stay.
            Exec("do $$ declare t text; begin for t in select tablename from pg_tables where schemaname = 'public' loop execute 'truncate table ' || t; end loop; end $$");
            // File.Delete does not throw when the file is missing. Without alipay.json the Alipay
            // stub has no account and no order.
            File.Delete(Path.Combine(Dir, "wxpay.json"));
            File.Delete(Path.Combine(Dir, "alipay.json"));
        }

        /// <summary>
        /// mono DataRun.exe args: the exit code, and what it printed
        /// </summary>
        protected static (int ExitCode, string Output) Run(params string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so an argument that contains
            // a space reaches DataRun as two arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", "DataRun.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill up and block the child. The result has all of stdout followed by all of
                // stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        protected static void Exec(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(Connection))
            {
                conn.Open();
                new NpgsqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        protected static DataTable Rows(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(Connection))
            {
                conn.Open();
                DataTable dt = new DataTable();
                dt.Load(new NpgsqlCommand(sql, conn).ExecuteReader());
                return dt;
            }
        }

        protected static string Scalar(string sql)
        {
            DataTable dt = Rows(sql);
            // Gives null when the query returns no row. A NULL value in the first cell gives "",
            // because DBNull converts to an empty string.
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// records of a gateway stand-in (wxpay.json, alipay.json) beside DataRun.exe
        /// </summary>
        protected static void Gateway(string file, object records)
        {
            File.WriteAllText(Path.Combine(Dir, file), JsonConvert.SerializeObject(records));
        }

        protected static JObject Gateway(string file)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Dir, file)));
        }

        /// <summary>
        /// the WeChat and tracking API stand-in on 127.0.0.1:18602, answering from these records
        /// </summary>
        protected static void WebApi(object records)
        {
            File.WriteAllText(Path.Combine(Dir, "webapi.json"), JsonConvert.SerializeObject(records));
            if (webApi != null)
            {
                return;
            }
            webApi = Process.Start(new ProcessStartInfo("mono", "WebApiStandIn.exe webapi.json http://127.0.0.1:18602/")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            webApi.StandardOutput.ReadLine();
            // A background thread collects every later output line. The lock is needed because
            // tests read WebApiLog on other threads, and IsBackground keeps this thread from
            // holding the test process open.
            new Thread(() =>
            {
                for (string line; (line = webApi.StandardOutput.ReadLine()) != null;)
                {
                    lock (WebApiLog)
                    {
                        WebApiLog.Add(line);
                    }
                }
            }) { IsBackground = true }.Start();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => webApi.Kill();
        }
    }
}
