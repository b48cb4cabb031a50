/*
 * Runs the jobs that call WeChat and the parcel tracking API. WebApi sets what the API answers,
 * and WebApiLog collects the requests it received along with their replies. Account secrets come
 * from the gateway file and the accepted secrets from WebApi, and the two must agree for a token
 * call to succeed. Tests read the database afterwards and, for calls that may arrive in the
 * background, poll the log for a few seconds.
 */
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace DataRun.Tests
{
    public class WebApiJobTests : JobTest
    {
        private static readonly object Accounts = new
        {
            accounts = new
            {
                DS_wxxcx = new { appid = "wx-xcx", xcxSecret = "s-xcx" },
                DS_wxxcx_jzt = new { appid = "wx-jzt", xcxSecret = "s-jzt" },
                DS_wxapp = new { appid = "wx-app", appSecret = "s-app" }
            }
        };

        /// <summary>
        /// These are the secrets the API accepts, matching those in Accounts; a test that changes
        /// one gets an error instead of a token.
        /// </summary>
        private static readonly object[] Apps = { new { appid = "wx-xcx", secret = "s-xcx" }, new { appid = "wx-jzt", secret = "s-jzt" }, new { appid = "wx-app", secret = "s-app" } };

        [Theory]
        [InlineData("AccessTokenGet", "wx-xcx")]
        [InlineData("AccessTokenGetJZT", "wx-jzt")]
        [InlineData("AccessTokenGetApp", "wx-app")]
        public void AccessTokenJobsStoreAFreshToken(string job, string appId)
        {
            // All three apps start with token 'old' and no update time.
            Exec("insert into DS_ACCESS_TOKEN values ('wx-xcx', 'old', 0, null), ('wx-jzt', 'old', 0, null), ('wx-app', 'old', 0, null)");
            Gateway("wxpay.json", Accounts);
            WebApi(new { apps = Apps });

            Assert.Equal(0, Run(job).ExitCode);

            // Only the job's own app may change, getting a new token with a 7200 second expiry.
            Assert.Equal(appId + ":7200", Scalar("select string_agg(TOKEN_APP_ID || ':' || EXPIRES_IN, ',') from DS_ACCESS_TOKEN where ACCESS_TOKEN <> 'old' and TIME_UPDATE is not null"));
        }

        [Fact]
        public void StartedWithoutArgumentsEachTokenJobStoresItsOwnAppsToken()
        {
            Exec("insert into DS_ACCESS_TOKEN values ('wx-xcx', 'old', 0, null), ('wx-jzt', 'old', 0, null), ('wx-app', 'old', 0, null)");
            Gateway("wxpay.json", Accounts);
            WebApi(new { apps = Apps });

            // Without arguments the program runs on its own schedule. The loop waits up to 10 s
            // for every token to be updated, then one more second before the process is killed.
            using (Process scheduler = Process.Start(new ProcessStartInfo("mono", "DataRun.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                for (int i = 0; i < 100 && Scalar("select count(*) from DS_ACCESS_TOKEN where TIME_UPDATE is null") != "0"; i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(1000);
                scheduler.Kill();
            }

            foreach (DataRow row in Rows("select TOKEN_APP_ID, ACCESS_TOKEN from DS_ACCESS_TOKEN").Rows)
            {
                // Each stored token must appear in a logged reply for its own app, and the
                // trailing & keeps the match to the whole app ID.
                Assert.Contains(WebApiLines(), l => l.Contains("appid=" + row[0] + "&") && l.Contains("\"access_token\":\"" + row[1] + "\""));
            }
        }

        [Fact]
        public void AWrongSecretLeavesTheTokenAsItWas()
        {
            Exec("insert into DS_ACCESS_TOKEN values ('wx-xcx', 'old', 0, null)");
            Gateway("wxpay.json", Accounts);
            WebApi(new { apps = new[] { new { appid = "wx-xcx", secret = "changed" } } });

            // The API answers error 40125 for the wrong secret, and the job prints it.
            Assert.Contains("40125", Run("AccessTokenGet").Output);

            Assert.Equal("old", Scalar("select ACCESS_TOKEN from DS_ACCESS_TOKEN"));
        }

        private static object Parcel(string number, bool signed)
        {
            // The signed flag picks the last status, and both tracks span 08:00 on one day to
            // 10:30 on the next.
            return new { number, type = "SFEXPRESS", signed, list = new[] { new { time = "2026-12-01 08:00:00", status = "已揽收" }, new { time = "2026-12-02 10:30:00", status = signed ? "已签收" : "运输中" } } };
        }

        [Fact]
        public void Order_Tran_QueryStoresTheTracking()
        {
            // Order 100 is in transit, 101 is signed and already marked IS_TRAN_COMPANY 1, and
            // 102's number is not known to the API.
            Exec(@"insert into DS_ORDER_TRAN (ORDER_ID, SHOP_ID, TRAN_NO, TRAN_COMPANY, TRAN_COMPANY_TYPE, IS_TRAN_COMPANY, IS_TYPE, IS_SIGN, TIME_UPDATE) values
                   (100, 3, 'SF1000001', '顺丰', 'SFEXPRESS', 0, 1, 0, localtimestamp), (101, 3, 'SF1000002', '顺丰', 'SFEXPRESS', 1, 1, 0, localtimestamp),
                   (102, 3, '12345', '顺丰', 'SFEXPRESS', 0, 1, 0, localtimestamp)");
            WebApi(new { parcels = new[] { Parcel("SF1000001", false), Parcel("SF1000002", true) } });

            Run("Order_Tran_Query");

            // Both spans come to 1 day 2 hours 30 minutes, and DELIVERY_STATUS is 1 in transit and
            // 3 once signed.
            Assert.Equal("100:1/1/0/1天2小时30分,101:1/3/1/1天2小时30分", Scalar(@"select string_agg(ORDER_ID || ':' || IS_TRAN_COMPANY || '/' || DELIVERY_STATUS || '/' || IS_SIGN || '/' || TAKE_TIME, ',' order by ORDER_ID)
                from DS_ORDER_TRAN where LIST like '%运输中%' or LIST like '%已签收%'"));
            Assert.Equal("1", Scalar("select IS_SIGN from DS_ORDER_TRAN where ORDER_ID = 101 and TIME_WRITE is null"));
            // Number 12345 ends with two rows, both at IS_SIGN -1, one of them at IS_TRAN_COMPANY
            // 2 holding the no-information text.
            Assert.Equal("-1,-1", Scalar("select string_agg(IS_SIGN::text, ',') from DS_ORDER_TRAN where ORDER_ID = 102"));
            Assert.Contains("暂无物流信息", Scalar("select LIST from DS_ORDER_TRAN where ORDER_ID = 102 and IS_TRAN_COMPANY = 2"));
            // The query for SF1000002 may be logged after Run returns, so the log is polled for up
            // to 5 s.
            for (int i = 0; i < 50 && !WebApiLines().Any(l => l.StartsWith("GET /kdi?no=SF1000002")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(WebApiLines(), l => l.StartsWith("GET /kdi?no=SF1000002&type=SFEXPRESS "));
        }

        [Fact]
        public void AnUnknownTrackingNumberIsClosedOnlyAfterTwoDays()
        {
            // Both numbers are unknown to the API; order 100 was last updated three days ago and
            // order 101 one day ago.
            Exec(@"insert into DS_ORDER_TRAN (ORDER_ID, SHOP_ID, TRAN_NO, TRAN_COMPANY_TYPE, IS_TRAN_COMPANY, IS_SIGN, TIME_UPDATE) values
                   (100, 3, 'YT9999999', 'YTO', 0, 0, localtimestamp - interval '3 days'), (101, 3, 'YT8888888', 'YTO', 0, 0, localtimestamp - interval '1 day')");
            WebApi(new { parcels = new object[0] });

            Run("Order_Tran_Query");

            // Only order 100, past two days, is closed with two rows at -1, while order 101 stays
            // open at 0.
            Assert.Equal("100:-1,100:-1,101:0", Scalar("select string_agg(ORDER_ID || ':' || IS_SIGN, ',' order by ORDER_ID, IS_SIGN) from DS_ORDER_TRAN"));
        }

        private static string[] WebApiLines()
        {
            // The log is copied under its lock, so a test reads a snapshot while requests may
            // still be added.
            lock (WebApiLog)
            {
                return WebApiLog.ToArray();
            }
        }

        [Fact]
        public void SubscribeMessageGroupBuyReachesTheApi()
        {
            WebApi(new { apps = Apps });

            Assert.Equal(0, Run("SubscribeMessageGroupBuy").ExitCode);

            for (int i = 0; i < 50 && !WebApiLines().Any(l => l.Contains("subscribe/send")); i++)
            {
                Thread.Sleep(100);
            }
            // The send request carries the token and gets the API's errcode 40001 reply, while the
            // exit code 0 above shows the job did not fail on that answer.
            Assert.Contains(WebApiLines(), l => l.Contains("POST /cgi-bin/message/subscribe/send?access_token=ACCESS_TOKEN_PLACEHOLDER") && l.Contains("\"errcode\":40001"));
        }
    }
}
