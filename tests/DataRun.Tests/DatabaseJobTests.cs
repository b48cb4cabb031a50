using System;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using Xunit;

namespace DataRun.Tests
{
    public class DatabaseJobTests : JobTest
    {
        // an order 100 (TRADENO T100, user 5, shop 3) paid by WeChat, with line 200 (product 9, 2 x 25.00)
        private const string PaidOrder = @"
            insert into DS_ORDER (ID, TRADENO, USER_ID, SHOP_ID, FLAGPAYMENT, ALLPRICE, FLAGORDER, FLAGCONFIRM, GROUP_ORDER_ID) values (100, 'T100', 5, 3, 'DS_wxxcx', 50, 1, 1, 77);
            insert into DS_ORDERLIST (ID, ORDER_ID, SHOP_ID, USER_ID, SHANGPIN_ID, SHANGPIN_NAME, SHANGPIN_PRICE, SHANGPIN_PRICE_SUPPLY, SHANGPIN_NUM, GUIGE_RELATION_ID, FLAGSTATE) values (200, 100, 3, 5, 9, '苹果', 25, 15, 2, '1', 0);
            insert into DS_BILLPAYMENT (ID, TRADENO, TRANSACTIONID, FLAGPAYMENT, TOTALFEE, FLAGCONFIRM, FLAGCONFIRMAGAIN) values (300, 'T100', 'WX100', 'DS_wxxcx', 50, 1, 1);
            insert into DS_SHANGPIN (ID, KUCUN, SOLDNUM) values (9, 10, 5);
            insert into DS_BILLREFUND (ID, FLAGCONFIRM) values (1, 1);";

        [Fact]
        public void CardMakeMakesTheRequestedCards()
        {
            // The new cards are checked against the value in DS_CARD_ON: all three must be above
            // 1000 and distinct, each with a six-character password.
            Exec("insert into DS_CARD_TMP (MANAGER_ID, FEE, CARD_NUM, FLAG) values (7, 50, 3, 1); insert into DS_CARD_ON values ('1000')");

            Run("CardMake");

            Assert.Equal("3", Scalar("select count(distinct CARD_NO) from DS_CARD_NONE where FEE = 50 and MANAGER_ID_MADE = 7 and cast(CARD_NO as decimal) > 1000 and length(CARD_PASS) = 6"));
            // A served request moves from FLAG 1 to 2, so the second run below does not make its
            // cards again.
            Assert.Equal("2", Scalar("select FLAG from DS_CARD_TMP"));

            // a count that is not a whole positive number leaves the request as it was
            Exec("insert into DS_CARD_TMP (MANAGER_ID, FEE, CARD_NUM, FLAG) values (8, 50, -3, 1)");
            Run("CardMake");
            Assert.Equal("1", Scalar("select FLAG from DS_CARD_TMP where MANAGER_ID = 8"));
            // These are still the three cards of the first request: the -3 request made none, and
            // the served request was not repeated.
            Assert.Equal("3", Scalar("select count(*) from DS_CARD_NONE"));
        }

        [Fact]
        public void DS_ShangPinReservePutsDueProductsOnSale()
        {
            // Product 9 went on sale an hour ago and product 10 goes on sale tomorrow, so only 9
            // may change. The doubled quote in the detail checks that the text reaches
            // DS_SHANGPIN_EDIT with its apostrophe intact.
            Exec(@"insert into DS_SHANGPIN (ID, SHANGPINNAME, FLAGSHANGJIA, TIME_SALE) values (9, '预售苹果', 2, localtimestamp - interval '1 hour'), (10, '预售梨', 2, localtimestamp + interval '1 day');
                   insert into DS_SHANGPINDETAILS values (9, '产地', 'O''Brien 果园', null)");

            Run("DS_ShangPinReserve");

            Assert.Equal("1", Scalar("select FLAGSHANGJIA from DS_SHANGPIN where ID = 9"));
            Assert.Equal("2", Scalar("select FLAGSHANGJIA from DS_SHANGPIN where ID = 10"));
            // Contains rather than Equal, since the copied details may hold more than this one
            // entry.
            Assert.Contains("O'Brien 果园", Scalar("select DETAILS from DS_SHANGPIN_EDIT where SHANGPIN_ID = 9 and SHANGPINNAME = '预售苹果'"));
        }

        [Fact]
        public void OrderNOMoneyCancelCancelsUnpaidOrdersAndReturnsStock()
        {
            // Orders 100 and 102 are 25 hours old and unpaid, and 101 was just placed. Product 9
            // starts at stock 10 with 5 sold.
            Exec(@"insert into DS_ORDER (ID, USER_ID, FLAGORDER, TIMEORDER) values (100, 5, 0, localtimestamp - interval '25 hours'), (101, 5, 0, localtimestamp), (102, 5, 0, localtimestamp - interval '25 hours');
                   insert into DS_ORDERLIST (ID, ORDER_ID, USER_ID, SHANGPIN_ID, SHANGPIN_NUM) values (200, 100, 5, 9, 2), (201, 101, 5, 9, 1), (202, 102, 5, 9, 4);
                   insert into DS_SHANGPIN (ID, KUCUN, SOLDNUM) values (9, 10, 5)");

            // the user pays order 102 while the job is cancelling it
            using (NpgsqlConnection payment = new NpgsqlConnection(Connection))
            {
                payment.Open();
                NpgsqlTransaction transaction = payment.BeginTransaction();
                // Takes the row lock on order 102 and holds it until the commit below, so the job
                // blocks when it reaches that order.
                new NpgsqlCommand("select ID from DS_ORDER where ID = 102 for update", payment, transaction).ExecuteNonQuery();
                Thread job = new Thread(() => Run("orderNOMoneyCancel"));
                job.Start();
                // Waits at most 100 x 100 ms until some lock is not granted, which means the job
                // is waiting on order 102. Only then is the order marked paid.
                for (int i = 0; i < 100 && Scalar("select count(*) from pg_locks where not granted") == "0"; i++)
                {
                    Thread.Sleep(100);
                }
                new NpgsqlCommand("update DS_ORDER set FLAGORDER = 1 where ID = 102", payment, transaction).ExecuteNonQuery();
                // The commit releases the job, which must now see FLAGORDER 1 and leave the order
                // alone.
                transaction.Commit();
                job.Join();
            }

            // Only order 100 is cancelled (5|4). The fresh order 101 and the just-paid order 102
            // keep their state.
            Assert.Equal("5|4,0|0,1|0", Scalar("select string_agg(FLAGORDER || '|' || FLAGCONFIRM, ',' order by ID) from DS_ORDER"));
            Assert.Equal("5,0,0", Scalar("select string_agg(FLAGSTATE::text, ',' order by ID) from DS_ORDERLIST"));
            // Only order 100's 2 units come back: stock 10 + 2 = 12, sold 5 - 2 = 3. Order 102's 4
            // units stay sold.
            Assert.Equal("12|3", Scalar("select KUCUN || '|' || SOLDNUM from DS_SHANGPIN"));
        }

        [Fact]
        public void RefundCloseAgreesLateRefundsAndClosesLateExchanges()
        {
            Exec(PaidOrder + @"
                insert into DS_ORDERLIST (ID, ORDER_ID, SHOP_ID, USER_ID, SHANGPIN_ID, SHANGPIN_PRICE, SHANGPIN_NUM, FLAGSTATE) values (201, 100, 3, 5, 9, 0, 1, 2), (202, 100, 3, 5, 9, 20, 1, 0);
                insert into DS_ORDERREFUND (ID, USER_ID, SHOP_ID, ORDERLIST_ID, FLAGORDERREFUND, REFUNFLAG, REFUNDFEE, TIMEWRITE) values
                    (1, 5, 3, 200, 0, 0, 50, localtimestamp - interval '6 days'), (2, 5, 3, 201, 2, null, 0, localtimestamp - interval '6 days'),
                    (3, 5, 3, 202, 0, 0, 45, localtimestamp - interval '6 days')");

            Run("wx_orderRefundClose");

            Assert.Equal("50.00|200|200|WX100|T100|0", Scalar("select REFUNDFEE || '|' || TRADENO_REFUND || '|' || ORDERLIST_ID || '|' || TRANSACTIONID || '|' || TRADENO || '|' || FLAGCONFIRM from DS_BILLREFUND where ID = 2"));
            Assert.Equal("12|3", Scalar("select KUCUN || '|' || SOLDNUM from DS_SHANGPIN"));
            Assert.Equal("200,201", Scalar("select string_agg(ORDERLIST_ID::text, ',' order by ORDERLIST_ID) from DS_ORDERREFUND where FLAGORDERREFUND = 15"));
            Assert.Equal("11", Scalar("select FLAGSTATE from DS_ORDERLIST where ID = 201"));
            Assert.Equal("1", Scalar("select count(*) from DS_EVALUATE where ORDER_ID = 100 and SHANGPIN_ID = 9"));
            // Refund 3 writes no bill refund, since 45.00 over a 20.00 line is refused and logged
            // under ORDERLIST_ID_202 instead.
            Assert.Equal("2", Scalar("select count(*) from DS_BILLREFUND"));
            Assert.Equal("ORDERLIST_ID_202:退款金额不能超过订单金额", Scalar("select string_agg(ERRORSIGN || ':' || ERRORMSG, ',') from ALL_ERRORLOG"));
        }

        [Fact]
        public void AFailedTransactionWritesNothingIsRetriedAndReported()
        {
            // the database refuses the last statement of the transaction, the evaluation
            Exec(PaidOrder + @"
                create or replace function REFUSE() returns trigger language plpgsql as $$ begin raise exception 'refused'; end $$;
                create or replace trigger REFUSE before insert on DS_EVALUATE for each row execute function REFUSE();
                insert into DS_ORDERREFUND (ID, USER_ID, SHOP_ID, ORDERLIST_ID, FLAGORDERREFUND, REFUNFLAG, REFUNDFEE, TIMEWRITE) values (1, 5, 3, 200, 0, 0, 50, localtimestamp - interval '6 days')");

            string output;
            try
            {
                output = Run("wx_orderRefundClose").Output;
            }
            finally
            {
                // Truncating between tests clears rows only. The trigger and function must be
                // dropped here even when the run throws, or they would refuse evaluations in later
                // tests.
                Exec("drop trigger REFUSE on DS_EVALUATE; drop function REFUSE()");
            }

            // The job prints this name on each attempt, so two matches mean the failed transaction
            // was tried once more.
            Assert.Equal(2, Regex.Matches(output, "DBHelper-ExecuteNonQueryNum").Count);
            // Nothing from either attempt stays: no bill refund, no extra refund row, and stock
            // still at 10.
            Assert.Equal("1", Scalar("select count(*) from DS_BILLREFUND"));
            Assert.Equal("1", Scalar("select count(*) from DS_ORDERREFUND"));
            Assert.Equal("10", Scalar("select KUCUN from DS_SHANGPIN"));
            Assert.Equal("退款成功，sql运行失败", Scalar("select ERRORMSG from ALL_ERRORLOG where ERRORSIGN = 'ORDERLIST_ID_200'"));
        }

        [Fact]
        public void RefundApplyCloseEndsTheAfterSaleOfOldItemsAndWholeOrders()
        {
            Exec(@"insert into DS_PARAM_DATE_SP_REFUND values (7, 1);
                   insert into DS_SHANGPIN (ID) values (9);
                   insert into DS_ORDER (ID, FLAGORDER, FLAGAFTER) values (100, 3, 0), (101, 3, 0);
                   insert into DS_ORDERLIST (ID, ORDER_ID, SHANGPIN_ID, FLAGSTATE, TIMECOMPLETE, TIMEEND) values
                       (200, 100, 9, 3, localtimestamp - interval '8 days', null), (201, 100, 9, 6, null, localtimestamp - interval '8 days'),
                       (202, 101, 9, 3, localtimestamp - interval '6 days', null)");

            Run("wx_orderRefundApplyClose");

            // Closing sets FLAGAFTER 4. An item in state 3 also moves to state 4, while the
            // state-6 item keeps its state.
            Assert.Equal("200:4/4,201:4/6,202:0/3", Scalar("select string_agg(ID || ':' || FLAGAFTER || '/' || FLAGSTATE, ',' order by ID) from DS_ORDERLIST"));
            // Order 100 closes because all its items did. Order 101 still has an open item.
            Assert.Equal("4,0", Scalar("select string_agg(FLAGAFTER::text, ',' order by ID) from DS_ORDER"));
        }

        [Fact]
        public void Order_UserConfirmConfirmsOldShippedOrders()
        {
            // Every order was shipped 11 days ago except 102, which was shipped now. Order 101's
            // item is in state 0 and 103's shipment is not signed. Order 104 has no tracking row,
            // but its evaluation is refused.
            Exec(@"insert into DS_PARAM_DATE_AUTO_CONFIRM values (10, 1);
                   insert into DS_ORDER (ID, USER_ID, SHOP_ID, FLAGORDER, TIMEFAHUO) values (100, 5, 3, 2, localtimestamp - interval '11 days'), (101, 5, 3, 2, localtimestamp - interval '11 days'), (102, 5, 3, 2, localtimestamp), (103, 5, 3, 2, localtimestamp - interval '11 days'), (104, 5, 3, 2, localtimestamp - interval '11 days');
                   insert into DS_ORDERLIST (ID, ORDER_ID, USER_ID, SHANGPIN_ID, GUIGE_RELATION_ID, FLAGSTATE) values (200, 100, 5, 9, '4', 3), (201, 101, 5, 9, '4', 0), (202, 102, 5, 9, '4', 3), (203, 103, 5, 9, '4', 3), (204, 104, 5, 9, '4', 3);
                   insert into DS_ORDER_TRAN (ORDER_ID, TRAN_NO, IS_TRAN_COMPANY, IS_SIGN) values (100, 'SF1', 1, 1), (103, 'SF3', 1, 0);
                   -- the database refuses the evaluation of order 104, which is reported under the order
                   create or replace function REFUSE() returns trigger language plpgsql as $$ begin if new.ORDER_ID = 104 then raise exception 'refused'; end if; return new; end $$;
                   create or replace trigger REFUSE before insert on DS_EVALUATE for each row execute function REFUSE()");

            try
            {
                Run("Order_UserConfirm");
            }
            finally
            {
                Exec("drop trigger REFUSE on DS_EVALUATE; drop function REFUSE()");
            }

            // Only order 104 reaches the failing evaluation, so there is exactly one error row.
            Assert.Equal("ORDER_ID_104", Scalar("select string_agg(ERRORSIGN, ',') from ALL_ERRORLOG"));
            // Only order 100 is confirmed. Order 104 keeps FLAGORDER 2, so its order update is
            // undone together with the refused evaluation.
            Assert.Equal("100:3/1,101:2/0,102:2/0,103:2/0,104:2/0", Scalar("select string_agg(ID || ':' || FLAGORDER || '/' || IS_SYSTEM_CONFIRM, ',' order by ID) from DS_ORDER"));
            Assert.Equal("100", Scalar("select string_agg(ORDER_ID::text, ',') from DS_EVALUATE where USER_ID = 5 and SHANGPIN_ID = 9 and GUIGE_RELATION_ID = '4'"));
            // The completion time of order 104's item is undone as well, leaving only order 100's
            // item.
            Assert.Equal("1", Scalar("select count(*) from DS_ORDERLIST where TIMECOMPLETE is not null"));
        }

        [Fact]
        public void ShopEarningCreditsTheShopAndTheShares()
        {
            // Only users 10000000 and 100000001234 exist, both sharing, and shop 3 starts with no
            // earnings.
            Exec(@"insert into DS_SHARE_METHOD values (1, '普通', 1, 1, 0, 10, 1);
                   insert into DS_USER (ID, IS_SHARE, SHARE_MONEY_LEVEL_HOST) values (10000000, 1, 1), (100000001234, 1, 1);
                   insert into BRANCH (BRANCH_ID, EARNINGCASH) values (3, 0);
                   insert into DS_ORDER (ID, SHOP_ID, USER_ID, ALLPRICE, FLAGPAYMENT, TRANSPORTPRICE, IS_SHARE, SUPPLY_PRICE, METHOD_ID, GROUP_FLAG, GROUP_ORDER_ID, GROUP_USER_ID, TIMEPAYMENT, FLAGAFTER, FLAGSHOP) values
                       (98, 3, 100000005678, 100, 'DS_wxxcx', 10, 1, 60, 1, 1, -1, null, localtimestamp, 4, 0),
                       (99, 3, 100000001234, 100, 'DS_wxxcx', 10, 1, 60, 2, 1, -1, null, localtimestamp, 4, 0),
                       (100, 3, 100000001234, 100, 'DS_wxxcx', 10, 1, 60, 1, 1, -1, null, localtimestamp, 4, 0),
                       (101, 3, 100000001234, 50, 'DS_wxapp', 0, 1, 30, 1, 2, 77, 10000000, localtimestamp, 4, 0);
                   insert into DS_ORDERLIST (ID, ORDER_ID, SHANGPIN_NUM) values (201, 101, 2);
                   insert into DS_GROUP_ORDER values (77, 2.5, 0)");

            Run("wx_orderShopEarning");

            // order 98's buyer is not a user and order 99's share method has no row: both wait, the later orders are credited
            Assert.Equal("0,0,1,1", Scalar("select string_agg(FLAGSHOP::text, ',' order by ID) from DS_ORDER"));
            // This is 60.00 + 30.00, the supply prices of orders 100 and 101. The waiting orders
            // 98 and 99 add nothing.
            Assert.Equal("90.00", Scalar("select EARNINGCASH from BRANCH"));
            Assert.Equal("60.00,30.00", Scalar("select string_agg(CASH_FEE::text, ',' order by ORDER_ID) from DS_WARTER_SHOP"));
            // Order 101 is a group order, and its 5.00 goes to its group user 10000000 rather than
            // its buyer. The buyer's 9.00 comes from order 100 only.
            Assert.Equal("10000000:5.00,100000001234:9.00", Scalar("select string_agg(ID || ':' || SHARE_MONEY, ',' order by ID) from DS_USER"));
            Assert.Equal("购买商品:9.00,团购商品:5.00", Scalar("select string_agg(FLAG_PAYMENT_NAME || ':' || SHARE_MONEY, ',' order by ORDER_ID) from DS_SHARE_PERFORMANCE"));
        }

        [Fact]
        public void Group_RefundAgreeRecordsTheAgreedRefund()
        {
            Exec(PaidOrder + @"
                insert into DS_ORDERREFUND (ID, USER_ID, SHOP_ID, ORDERLIST_ID, FLAGORDERREFUND, REFUNDFEE, GROUP_REFUND_FLAG, TIMEWRITE) values (1, 5, 3, 200, 0, 50, 2, localtimestamp - interval '1 hour');
                insert into DS_GROUP_ORDER values (77, 2.5, 0)");

            Run("Group_RefundAgree");
            Run("Group_RefundAgree");

            Assert.Equal("50.00|200|WX100|T100|50.00|0", Scalar("select REFUNDFEE || '|' || ORDERLIST_ID || '|' || TRANSACTIONID || '|' || TRADENO || '|' || TOTALFEE || '|' || FLAGCONFIRM from DS_BILLREFUND where ID = 2"));
            Assert.Equal("1", Scalar("select count(*) from DS_ORDERREFUND where FLAGORDERREFUND = 15 and GROUP_REFUND_FLAG = 2"));
            Assert.Equal("2", Scalar("select SHANGPIN_SUM_REFUND from DS_GROUP_ORDER"));
        }

        [Fact]
        public void EL_QuestionDocGivesTheCoinsBackAfter15Days()
        {
            // Row 1 was uploaded 16 days ago and row 2 a day ago. Doctors 20 and 21 each hold 5
            // coins.
            Exec(@"insert into EL_QUESLIST (ID, ISOVER) values (10, 0), (11, 0);
                   insert into EL_QUESDOC (ID, QUESTIONID, DOCTORID, ACCPTEDFLAG, GIVENCOINNUM, UPIMGTIME) values
                       (1, 10, 20, 0, 30, localtimestamp - interval '16 days'), (2, 11, 21, 0, 40, localtimestamp - interval '1 day');
                   insert into T_USER (USER_ID, USERCOINNUM) values (20, 5), (21, 5)");

            Run("EL_QuestionDoc");

            Assert.Equal("3,0", Scalar("select string_agg(ACCPTEDFLAG::text, ',' order by ID) from EL_QUESDOC"));
            Assert.Equal("1,0", Scalar("select string_agg(ISOVER::text, ',' order by ID) from EL_QUESLIST"));
            // Doctor 20 gets back the 30 coins of the old row: 5 + 30 = 35. Row 2 is too recent,
            // so doctor 21 keeps 5.
            Assert.Equal("35,5", Scalar("select string_agg(USERCOINNUM::text, ',' order by USER_ID) from T_USER"));
            Assert.Equal("20:30", Scalar("select string_agg(USERID || ':' || COINNUM, ',') from EL_COINFLOW where COINKINDID = 15"));
        }

        [Fact]
        public void EL_ProfessorPromotesUsersOver5000Points()
        {
            // 5000 sits on the bound and must not be promoted; only a count above it is.
            Exec("insert into T_USER (USER_ID, USERPOINTNUM, USERTYPE) values (1, 6000, 0), (2, 5000, 0)");

            Run("EL_Professor");

            Assert.Equal("1,0", Scalar("select string_agg(USERTYPE::text, ',' order by USER_ID) from T_USER"));
        }

        [Fact]
        public void SendCodeDeletesCodesOlderThanAnHour()
        {
            // Both code tables are cleaned in one run, and the 30-minute-old code is kept.
            Exec(@"insert into DS_SENDCODE values (1, localtimestamp - interval '2 hours'), (2, localtimestamp);
                   insert into T_SENDCODE values (1, localtimestamp - interval '2 hours'), (2, localtimestamp - interval '30 minutes')");

            Run("sendCode");

            Assert.Equal("2", Scalar("select string_agg(JLH::text, ',') from DS_SENDCODE"));
            Assert.Equal("2", Scalar("select string_agg(JLH::text, ',') from T_SENDCODE"));
        }

        [Fact]
        public void DS_PlatformDayAddsTheMissingDays()
        {
            // The day three days back is the last one recorded. Its closing figures are the
            // starting point for the days after it.
            Exec(@"insert into DS_PLATFORM_DAY (RECORD_DAY, USER_REMAINER_AFTER, PLATFORM_WXXCX_AFTER, SHOP_ALL_AFTER) values (current_date - 3, 1000, 500, 200);
                   insert into DS_WARTER_CHARGE values (100, 20, 'DS_wxxcx', current_date - 2 + time '10:00'), (30, 0, 'DS_AlipayApp', current_date - 1 + time '10:00');
                   insert into DS_WARTER_PAY (FEE, SUPPLY_FEE, FLAG_PAYMENT, PAY_TYPE, TIME_WRITE) values (-40, -25, 'DS_wxxcx', 2, current_date - 2 + time '11:00');
                   insert into DS_BILL_CASH_SHARE (FEE, CASH_FEE, FLAGAPPROVED, TIMECREATE) values (30, 27, 0, current_date - 1 + time '09:00'), (20, 18, 3, current_date - 1 + time '09:00')");

            Run("DS_PlatformDay");

            // Worked: the user balance goes 1000 + 120 = 1120, then + 30 = 1150. The WeChat
            // platform figure goes 500 + 120 - 40 = 580 and holds on the Alipay-only day. The shop
            // figure goes 200 - 40 = 160, then 160 - 30 = 130. Today gets no row.
            Assert.Equal(
                DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd") + ":120.00/-40.00/1120.00/580.00/160.00/0.00/0.00," + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + ":0.00/0.00/1150.00/580.00/130.00/30.00/20.00",
                Scalar(@"select string_agg(to_char(RECORD_DAY, 'YYYY-MM-DD') || ':' || WXXCX_CHARGE || '/' || WXXCX_PAY || '/' || USER_REMAINER_AFTER || '/' || PLATFORM_WXXCX_AFTER || '/' || SHOP_ALL_AFTER || '/' || SHOP_APPLY || '/' || SHOP_APPLY_SUCCESS, ',' order by RECORD_DAY)
                         from DS_PLATFORM_DAY where RECORD_DAY > current_date - 3"));
        }

        [Fact]
        public void CaculateStarAveragesTheEvaluations()
        {
            // Evaluations with FLAG 0 do not count. Product 9 gets (5 + 4) / 2 = 4.500, and shop
            // 3's transport average is (4 + 4) / 2, leaving out evaluation 4.
            Exec(@"insert into DS_PARAM_STAR_WEIGHT values (2, 1, 1, 1);
                   insert into DS_SHANGPIN (ID) values (9); insert into BRANCH (BRANCH_ID) values (3);
                   insert into DS_EVALUATE (ID, SHANGPIN_ID, SHOP_ID, FLAG, STAR_SP, STAR_TRAN, STAR_SERVICE) values (1, 9, 3, 1, 5, 4, 3), (2, 9, 3, 1, 4, 4, 3), (3, 9, 5, 0, 1, 1, 1), (4, 9, 3, 0, 1, 1, 1)");

            Run("CaculateStar");

            Assert.Equal("4.500", Scalar("select STAR_EVALUATE from DS_SHANGPIN"));
            Assert.Equal("4.0|4.500|4.000|3.000", Scalar("select STAR_AVG || '|' || STAR_SP || '|' || STAR_TRAN || '|' || STAR_SERVICE from BRANCH"));
        }

        [Fact]
        public void Garden_ProuductDaySetsThePickingDays()
        {
            // Product 5's range lies within one year, while product 6's runs across the new year.
            Exec("insert into T_PICKPRODUCT (ID, PRODUCTID, TIMESTART, TIMEEND) values (1, 5, '2020-03-01', '2020-05-31'), (2, 6, '2020-11-01', '2021-02-28')");

            Run("Garden_ProuductDay");

            // Day numbers are counted in the current year whatever year the range was stored with,
            // so the expected values follow leap years.
            int year = DateTime.Now.Year;
            // A range within one year gets IS_YEAR 2, and one across the new year gets 1.
            Assert.Equal(string.Format("5:{0}/{1}/2,6:{2}/{3}/1", new DateTime(year, 3, 1).DayOfYear, new DateTime(year, 5, 31).DayOfYear, new DateTime(year, 11, 1).DayOfYear, new DateTime(year, 2, 28).DayOfYear),
                Scalar("select string_agg(PRODUCTID || ':' || START_DAY || '/' || END_DAY || '/' || IS_YEAR, ',' order by PRODUCTID) from T_PICKPRODUCT"));
        }
    }
}
