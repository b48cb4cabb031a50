/*
 * Drives the payment, refund and withdrawal jobs end to end against the database and the gateway
 * JSON files. Each test seeds rows with Exec, writes the account data a job reads with Gateway,
 * starts the job by name with Run, then reads the outcome back through Scalar and through the
 * gateway JSON as the run left it. Orders and Refunds build a shared fixture of one user, one shop
 * and three paid orders, one per channel, which tests adjust with trailing update or delete
 * statements. Gateway data must be written before Run, since the job reads it and the asserts
 * inspect what the job added to it.
 */
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataRun.Tests
{
    public class PaymentJobTests : JobTest
    {
        // user 5 and shop 3 with their accounts; orders 100 (WeChat WX100, 2 x 25.00), 102 (Alipay AL102, 2 x 20.00),
        // 104 (balance, 1 x 30.00), each paid, with a pending refund of its whole price
        private const string Orders = @"
            insert into DS_USER (ID, REMAINER) values (5, 0);
            insert into BRANCH (BRANCH_ID, EARNING) values (3, 100);
            insert into DS_PLATFORM_ACCOUNT values ('DS_wxxcx', 1000, null), ('DS_AlipayApp', 1000, null);
            insert into DS_WARTER_PAY (ID, FEE) values (1, 0);
            insert into DS_ORDER (ID, TRADENO, USER_ID, SHOP_ID, FLAGPAYMENT, ALLPRICE, REFUNDFEEUNDER, FLAGORDER, FLAGCONFIRM) values
                (100, 'T100', 5, 3, 'DS_wxxcx', 50, 50, 1, 1), (102, 'T102', 5, 3, 'DS_AlipayApp', 40, 40, 1, 1), (104, 'T104', 5, 3, 'DS_Remainer', 30, 30, 1, 1);
            insert into DS_ORDERLIST (ID, ORDER_ID, SHOP_ID, USER_ID, SHANGPIN_ID, SHANGPIN_NAME, SHANGPIN_PRICE, SHANGPIN_PRICE_SUPPLY, SHANGPIN_NUM, FLAGSTATE) values
                (200, 100, 3, 5, 9, '苹果', 25, 15, 2, 0), (202, 102, 3, 5, 9, '梨', 20, 10, 2, 0), (204, 104, 3, 5, 9, '桃', 30, 18, 1, 0);
            insert into DS_BILLPAYMENT (ID, TRADENO, TRANSACTIONID, FLAGPAYMENT, TOTALFEE, FLAGCONFIRM, FLAGCONFIRMAGAIN) values
                (300, 'T100', 'WX100', 'DS_wxxcx', 50, 1, 1), (302, 'T102', 'AL102', 'DS_AlipayApp', 40, 1, 1), (304, 'T104', 'R104', 'DS_Remainer', 30, 1, 1);
            insert into DS_BILLREFUND (ID, FLAGCONFIRM) values (1, 1);";

        /// <summary>
        /// Rows 2 to 4 each refund one order line in full: 50.00 by WeChat, 40.00 by Alipay and
        /// 30.00 from balance. The seed rows with ID 1 are why later checks filter on ID &gt; 1.
        /// </summary>
        private const string Refunds = @"
            insert into DS_BILLREFUND (ID, TRANSACTIONID, TRADENO, TRADENO_REFUND, ORDERLIST_ID, ORDER_ID, USER_ID, SHOP_ID, FLAGPAYMENT, TOTALFEE, REFUNDFEE) values
                (2, 'WX100', 'T100', 200, 200, 100, 5, 3, 'DS_wxxcx', 50, 50), (3, 'AL102', 'T102', 202, 202, 102, 5, 3, 'DS_AlipayApp', 40, 40),
                (4, 'R104', 'T104', 204, 204, 104, 5, 3, 'DS_Remainer', 30, 30);";

        /// <summary>
        /// Amounts here are fen strings, so total_fee 5000 is the 50.00 of payment 300, and
        /// out_trade_no holds the DS_BILLPAYMENT ID rather than the trade number. The ZS_wxapp
        /// order Z1 is used only by the coin test.
        /// </summary>
        private static readonly object WxOrders = new
        {
            accounts = new
            {
                DS_wxxcx = new { appid = "wx-xcx", orders = new[] { new { out_trade_no = "300", transaction_id = "WX100", total_fee = "5000", trade_state = "SUCCESS" } } },
                ZS_wxapp = new { appid = "wx-zs", orders = new[] { new { out_trade_no = "Z1", transaction_id = "WXZ1", total_fee = "1000", trade_state = "SUCCESS" } } }
            }
        };

        /// <summary>
        /// Alipay amounts are yuan strings such as 40.00. Any refunds passed in become refunds
        /// already made on order AL102: with none the list is empty, and with one of 30.00 only
        /// 10.00 of the 40.00 is left to refund.
        /// </summary>
        private static object AlipayOrders(params object[] refunds)
        {
            return new { accounts = new { DS_AlipayApp = new { orders = new[] { new { trade_no = "AL102", out_trade_no = "302", total_amount = "40.00", refunds } } } } };
        }

        [Fact]
        public void Wx_orderConfirmConfirmsAPaymentThatMatches()
        {
            // Every payment waits at FLAGCONFIRMAGAIN 6, but only 300 has a WeChat order, so only
            // it should turn 1 and get TIMEQUERY; 302 and 304 belong to other channels and must
            // stay 6.
            Exec(Orders + "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN = 6, PAYTYPE = 'PAY'");
            Gateway("wxpay.json", WxOrders);

            Run("wx_orderConfirm");

            // The filter picks rows that were queried or still wait, so a wrongly touched row
            // would show up with another flag.
            Assert.Equal("300:1,302:6,304:6", Scalar("select string_agg(ID || ':' || FLAGCONFIRMAGAIN, ',' order by ID) from DS_BILLPAYMENT where TIMEQUERY is not null or FLAGCONFIRMAGAIN = 6"));
        }

        [Fact]
        public void AMismatchIsNotConfirmedAndIsReportedOnceADay()
        {
            // Order T100 costs 60.00 but WeChat reports 5000 fen, which is 50.00, and payment 301
            // has no WeChat order at all. The existing WX100 log entry is two days old, so it does
            // not suppress today's report.
            Exec(@"insert into DS_ORDER (ID, TRADENO, ALLPRICE) values (100, 'T100', 60);
                   insert into DS_BILLPAYMENT (ID, TRADENO, TRANSACTIONID, FLAGPAYMENT, PAYTYPE, FLAGCONFIRMAGAIN) values (300, 'T100', 'WX100', 'DS_wxxcx', 'PAY', 6), (301, 'T101', 'WX101', 'DS_wxxcx', 'PAY', 6);
                   insert into ALL_ERRORLOG (ERRORMETHOD, ERRORSIGN, ERRORFLAG, TIMECREATE) values ('wx_orderConfirm', 'wx_transactionId_WX100', 0, localtimestamp - interval '2 days')");
            Gateway("wxpay.json", WxOrders);

            Run("wx_orderConfirm");
            // Running twice must still leave a single new report per sign, as the check below
            // counts entries from the last hour.
            Run("wx_orderConfirm");

            // Neither payment is confirmed: the mismatch and the missing order both leave flag 6.
            Assert.Equal("6,6", Scalar("select string_agg(FLAGCONFIRMAGAIN::text, ',') from DS_BILLPAYMENT"));
            Assert.Equal("wx_transactionId_WX100:订单金额与微信金额不符,wx_transactionId_WX101:业务出错",
                Scalar("select string_agg(ERRORSIGN || ':' || ERRORMSG, ',' order by ERRORSIGN) from ALL_ERRORLOG where TIMECREATE > localtimestamp - interval '1 hour'"));
        }

        [Fact]
        public void Alipay_orderConfirmConfirmsAPaymentThatMatches()
        {
            Exec(Orders + "update DS_BILLPAYMENT set FLAGCONFIRMAGAIN = 6, PAYTYPE = 'PAY'");
            Gateway("alipay.json", AlipayOrders());

            Run("alipay_orderConfirm");

            // The 40.00 from Alipay equals ALLPRICE 40 of order 102, so payment 302 turns 1 and
            // gets TIMEQUERY.
            Assert.Equal("1", Scalar("select FLAGCONFIRMAGAIN from DS_BILLPAYMENT where ID = 302 and TIMEQUERY is not null"));
        }

        [Fact]
        public void Wx_orderConfirmZSCreditsTheCoins()
        {
            // Payment Z1 costs 10.00 for 100 coins and waits at flag 6; WeChat's 1000 fen equals
            // those 10.00.
            Exec(@"insert into EL_BILLPAYMENT (ID, TRADENO, FLAGPAYMENT, USER_ID, FEE, COINKINDID, COINNUM, FLAGCONFIRM) values (1, 'Z1', 'ZS_wxapp', 20, 10, 1, 100, 6);
                   insert into T_USER (USER_ID, USERCOINNUM) values (20, 5)");
            Gateway("wxpay.json", WxOrders);

            Run("wx_orderConfirmZS");

            Assert.Equal("1|WXZ1|10.00|SUCCESS", Scalar("select FLAGCONFIRM || '|' || TRANSACTIONID || '|' || TOTALFEE || '|' || TRADE_STATE from EL_BILLPAYMENT"));
            // The user's 5 coins plus the 100 bought give 105, and the coin flow and water rows
            // record the same purchase.
            Assert.Equal("105", Scalar("select USERCOINNUM from T_USER"));
            Assert.Equal("20|1|100", Scalar("select USERID || '|' || COINKINDID || '|' || COINNUM from EL_COINFLOW"));
            Assert.Equal("10.00|20|WXZ1|Z1|Z1", Scalar("select FEE || '|' || USER_ID || '|' || TRANSACTIONID || '|' || TRADENO || '|' || ORDERID from DS_BILLWATER"));
        }

        [Fact]
        public void Wx_orderRefundConfirmSendsRefundsByWeChatAlipayAndBalance()
        {
            // The doubled quote stores Granny's, and the expected PAY_NAME below shows the job
            // must carry that quote through its own SQL without breaking it.
            Exec(Orders + Refunds + "update DS_ORDERLIST set SHANGPIN_NAME = 'Granny''s 苹果' where ID = 200");
            Gateway("wxpay.json", WxOrders);
            Gateway("alipay.json", AlipayOrders());

            Run("wx_orderRefundConfirm");

            // The WeChat refund is keyed by DS_BILLREFUND ID 2 as out_refund_no, and the refund_id
            // WeChat returns must be stored as that row's REFUNDID.
            string wxRefundId = (string)Gateway("wxpay.json").SelectToken("accounts.DS_wxxcx.orders[0].refunds[?(@.out_refund_no == '2')].refund_id");
            Assert.NotNull(wxRefundId);
            Assert.Equal("40.00", (string)Gateway("alipay.json").SelectToken("accounts.DS_AlipayApp.orders[0].refunds[0].refund_amount"));
            // Alipay row 3 stores the trade number AL102 as REFUNDID and balance row 4 stores
            // none, yet all three reach FLAGCONFIRM 6.
            Assert.Equal("2:" + wxRefundId + ",3:AL102,4:", Scalar("select string_agg(ID || ':' || coalesce(REFUNDID, ''), ',' order by ID) from DS_BILLREFUND where FLAGCONFIRM = 6"));
            Assert.Equal("-50.00:退款Granny's 苹果,-40.00:退款梨,-30.00:退款桃", Scalar("select string_agg(FEE || ':' || PAY_NAME, ',' order by FEE) from DS_WARTER_PAY where ID > 1"));
            // Platform accounts drop by what left through them: 1000 - 40 = 960 and 1000 - 50 =
            // 950; the balance refund touches neither.
            Assert.Equal("DS_AlipayApp:960.00,DS_wxxcx:950.00", Scalar("select string_agg(FLAG_PAYMENT || ':' || TOTAL_FEE, ',' order by FLAG_PAYMENT) from DS_PLATFORM_ACCOUNT"));
            // The 30.00 balance refund goes back to the user's REMAINER, which started at 0.
            Assert.Equal("30.00", Scalar("select REMAINER from DS_USER"));
            // The shop gives back the supply cost: 2 x 15 + 2 x 10 + 1 x 18 = 68, and 100 - 68 =
            // 32.
            Assert.Equal("32.00", Scalar("select EARNING from BRANCH"));
        }

        [Fact]
        public void ARefundOverTheOrderOrThePaymentIsRefusedAndWritesNothing()
        {
            // Row 2 asks 60.00 on a 50.00 order, and row 4 is removed so that only the WeChat and
            // Alipay refunds are tried.
            Exec(Orders + Refunds + "update DS_BILLREFUND set REFUNDFEE = 60 where ID = 2; delete from DS_BILLREFUND where ID = 4");
            Gateway("wxpay.json", WxOrders);
            // With 30.00 already refunded, the 40.00 of row 3 exceeds the 10.00 left on the Alipay
            // payment.
            Gateway("alipay.json", AlipayOrders(new { out_request_no = "earlier", refund_amount = "30.00" }));

            Run("wx_orderRefundConfirm");

            // A refused refund sends nothing: WeChat gets no refunds list and Alipay keeps only
            // its earlier refund.
            Assert.Null(Gateway("wxpay.json").SelectToken("accounts.DS_wxxcx.orders[0].refunds"));
            Assert.Single(Gateway("alipay.json").SelectToken("accounts.DS_AlipayApp.orders[0].refunds"));
            Assert.Equal("0,0", Scalar("select string_agg(FLAGCONFIRM::text, ',') from DS_BILLREFUND where ID > 1 and REFUNDID is null"));
            // Only the seeded water row remains and both platform balances stay at 1000, so a
            // refusal writes no money records.
            Assert.Equal("1", Scalar("select count(*) from DS_WARTER_PAY"));
            Assert.Equal("2000.00", Scalar("select sum(TOTAL_FEE) from DS_PLATFORM_ACCOUNT"));
            // The order-limit failure and the payment-limit failure are logged under their order
            // line IDs with different messages.
            Assert.Equal("ORDERLIST_ID_200:退款金额不能超过订单金额,ORDERLIST_ID_202:退款失败", Scalar("select string_agg(ERRORSIGN || ':' || ERRORMSG, ',' order by ERRORSIGN) from ALL_ERRORLOG"));
        }

        [Fact]
        public void TheRefundChainRefundsAndFinishesTheOrder()
        {
            Exec(Orders + @"insert into DS_ORDERREFUND (ID, USER_ID, SHOP_ID, ORDERLIST_ID, FLAGORDERREFUND, REFUNFLAG, REFUNDFEE, TIMEWRITE) values (1, 5, 3, 200, 0, 0, 50, localtimestamp - interval '6 days');
                            insert into DS_ORDERREFUND (ID, ORDERLIST_ID, FLAGORDERREFUND, GROUP_REFUND_FLAG) values (9, 202, 3, 2)");
            Gateway("wxpay.json", WxOrders);

            // The three jobs run in this order, each taking up what the one before left. Refund
            // row 2, absent from the seed, is created along the way, sent to WeChat, and then
            // confirmed by the query step.
            Run("wx_orderRefundClose", "wx_orderRefundConfirm", "wx_orderRefundQueryConfirm");

            JToken refund = Gateway("wxpay.json").SelectToken("accounts.DS_wxxcx.orders[0].refunds[0]");
            // The 5000 fen is the 50.00 requested, sent under out_refund_no 2.
            Assert.Equal("2|5000", (string)refund["out_refund_no"] + "|" + (string)refund["refund_fee"]);
            Assert.Equal("1|" + (string)refund["refund_id"], Scalar("select FLAGCONFIRM || '|' || REFUNDID from DS_BILLREFUND where ID = 2"));
            // REFUNDFEEUNDER falls from 50 to 0.00, and REFUNDFEE_SUPPLY is the line's supply
            // cost, 2 x 15 = 30.
            Assert.Equal("1|6|50.00|0.00|30.00", Scalar("select FLAGREFUND || '|' || FLAGORDER || '|' || REFUNDFEE || '|' || REFUNDFEEUNDER || '|' || REFUNDFEE_SUPPLY from DS_ORDER where ID = 100"));
            Assert.Equal("6|4|50.00", Scalar("select FLAGSTATE || '|' || FLAGAFTER || '|' || REFUNDFEE from DS_ORDERLIST where ID = 200"));
            Assert.Equal("1|50.00", Scalar("select FLAGREFUND || '|' || REFUNDFEE from DS_BILLPAYMENT where ID = 300"));
            // The check reads the row with the highest ID, which is row 9 unless the chain
            // inserted a later one.
            Assert.Equal("16|1", Scalar("select FLAGORDERREFUND || '|' || GROUP_REFUND_FLAG from DS_ORDERREFUND where ID = (select max(ID) from DS_ORDERREFUND)"));
        }

        [Fact]
        public void Wx_orderRefundConfirmALLRefundsTheWholePayment()
        {
            Exec(Orders + @"update DS_BILLPAYMENT set FLAGCONFIRM = 2, USER_ID = 5, ORDER_ID = 100 where ID = 300;
                            insert into DS_ORDER (ID, TRADENO, FLAGORDER) values (101, 'T100', 1); insert into DS_ORDERLIST (ID, ORDER_ID) values (201, 101)");
            Gateway("wxpay.json", WxOrders);

            // another refund row is written while the job writes its own, which takes a second
            Exec(@"create or replace function SLOW() returns trigger language plpgsql as $$ begin perform pg_sleep(1); return new; end $$;
                   create or replace trigger SLOW after insert on DS_BILLREFUND for each row when (new.TRANSACTIONID = 'WX100') execute function SLOW()");
            // The trigger holds the job's WX100 refund insert for a second. The loop waits up to
            // 100 x 100 ms for a session to sleep in PgSleep, then inserts row 900 for another
            // transaction while the job is still inside that insert.
            try
            {
                Thread job = new Thread(() => Run("wx_orderRefundConfirmALL"));
                job.Start();
                for (int i = 0; i < 100 && Scalar("select count(*) from pg_stat_activity where wait_event = 'PgSleep'") == "0"; i++)
                {
                    Thread.Sleep(100);
                }
                Thread other = new Thread(() => Exec("insert into DS_BILLREFUND (ID, TRANSACTIONID) values (900, 'OTHER')"));
                other.Start();
                job.Join();
                other.Join();
            }
            finally
            {
                // Dropping the trigger in finally keeps the second run below, and any failure
                // path, free of the delay.
                Exec("drop trigger SLOW on DS_BILLREFUND; drop function SLOW()");
            }
            // A second run must not refund again, which the single WeChat refund and the single
            // WX100 row checked below prove.
            Run("wx_orderRefundConfirmALL");

            JToken refund = Gateway("wxpay.json").SelectToken("accounts.DS_wxxcx.orders[0].refunds").Single();
            Assert.Equal("2|5000", (string)refund["out_refund_no"] + "|" + (string)refund["refund_fee"]);
            Assert.Equal("1|" + (string)refund["refund_id"] + "|50.00", Scalar("select string_agg(FLAGCONFIRM || '|' || coalesce(REFUNDID, '') || '|' || REFUNDFEE, ',') from DS_BILLREFUND where TRANSACTIONID = 'WX100'"));
            Assert.Equal("1|50.00", Scalar("select FLAGREFUND || '|' || REFUNDFEE from DS_BILLPAYMENT where ID = 300"));
            // Both orders sharing T100 end at FLAGORDER 6 with the full 50.00 recorded.
            Assert.Equal("6|50.00,6|50.00", Scalar("select string_agg(FLAGORDER || '|' || REFUNDTRANFEE, ',') from DS_ORDER where TRADENO = 'T100'"));
            Assert.Equal("6,6", Scalar("select string_agg(FLAGSTATE::text, ',') from DS_ORDERLIST where ORDER_ID in (100, 101)"));
            Assert.Equal("950.00", Scalar("select TOTAL_FEE from DS_PLATFORM_ACCOUNT where FLAG_PAYMENT = 'DS_wxxcx'"));
            // The water row logs the platform balance going from 1000.00 to 950.00, while the
            // user's remainder stays at 0.00 before and after.
            Assert.Equal("-50.00|WX100|1000.00/950.00|0.00/0.00", Scalar("select FEE || '|' || PAYMENT_ID || '|' || EARNING_BEFORE || '/' || EARNING || '|' || REMAINER_BEFORE || '/' || REMAINER from DS_WARTER_PAY where ID > 1"));
        }

        [Fact]
        public void AFailedFullRefundIsReportedUnderItsPayment()
        {
            // no Alipay account for payment 302, and no way to refund the balance payment 304
            Exec(Orders + "update DS_BILLPAYMENT set FLAGCONFIRM = 2, USER_ID = 5 where ID in (302, 304)");

            // With no gateway data written, neither payment can be refunded, so each failure is
            // logged under PAYMENT_ID_ plus its payment ID and FLAGREFUND stays 0.
            Run("wx_orderRefundConfirmALL");

            Assert.Equal("PAYMENT_ID_302,PAYMENT_ID_304", Scalar("select string_agg(ERRORSIGN, ',' order by ERRORSIGN) from ALL_ERRORLOG where ERRORMSG = '退款失败'"));
            Assert.Equal("0,0", Scalar("select string_agg(FLAGREFUND::text, ',') from DS_BILLPAYMENT where ID in (302, 304)"));
        }

        [Fact]
        public void DS_CashPaysAnApprovedWithdrawalOnce()
        {
            // FEE 50.50 must be sent as 5050 fen, and the row starts approved and unpaid with
            // FLAGPAYBANK 0.
            Exec("insert into DS_BILLCASH (USERID, TRADENO, BANKNO, TRUENAME, FEE, FLAGPAYMENT, FLAGAPPROVED, FLAGPAYBANK, FLAGCASH) values (5, 'C1', '6222', '张三', 50.50, 'DS_wxxcx', 1, 0, 'WeChat')");
            Gateway("wxpay.json", WxOrders);

            Run("DS_Cash");
            // The second run must find the row paid and send no second transfer.
            Run("DS_Cash");

            JToken[] transfers = Gateway("wxpay.json").SelectTokens("accounts.DS_wxxcx.transfers[*]").ToArray();
            Assert.Single(transfers);
            Assert.Equal("C1|5050", (string)transfers[0]["partner_trade_no"] + "|" + (string)transfers[0]["amount"]);
            // The paid row gets FLAGPAYBANK 1, a TIMESUCCESS and the payment_no that WeChat
            // returned.
            Assert.Equal("1|SUCCESS|1.00|" + (string)transfers[0]["payment_no"], Scalar("select FLAGPAYBANK || '|' || STATUS || '|' || CMMSAMT || '|' || PAYMENTNO from DS_BILLCASH where TIMESUCCESS is not null"));
        }

        [Fact]
        public void Wx_DS_PayWeChatPaysToTheWeChatBalance()
        {
            Gateway("wxpay.json", WxOrders);

            // The amount is passed as the string 500 and must reach the transfer as 500.
            Assert.True(new WxPayManager().wx_DS_PayWeChat("W1", "openid-1", "张三", "提现", "500", "DS_wxxcx"));

            JToken transfer = Gateway("wxpay.json").SelectToken("accounts.DS_wxxcx.transfers[0]");
            Assert.Equal("W1|openid-1|500", (string)transfer["partner_trade_no"] + "|" + (string)transfer["payee"] + "|" + (string)transfer["amount"]);
        }
    }
}
