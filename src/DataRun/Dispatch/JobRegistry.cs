/*
 * Schedules the WxPayManager jobs with FluentScheduler, at intervals from every minute to daily,
 * and builds a fresh WxPayManager for each run. NonReentrantAsDefault skips a job's tick while its
 * own previous run is still going. The private Schedule wrapper runs every job inside one shared
 * lock, so only one job of this registry runs at a time. A job that falls due meanwhile waits for
 * the lock rather than being dropped.
 */
using System;
using FluentScheduler;

namespace DataRun
{
    /// <summary>
    /// 定时任务：每个任务一个新的 WxPayManager，上次未结束时不再启动；任务依次运行（WxPayConfig 的商户号、appid 是静态的）
    /// </summary>
    public class JobRegistry : Registry
    {
        /// <summary>
        /// Held for a job's whole run, so one slow job delays every other job that comes due in the
        /// meantime.
        /// </summary>
        private readonly object jobLock = new object();

        public JobRegistry()
        {
            // With this, a job whose previous run is still going, or still waiting for jobLock,
            // skips that tick, so runs of one job cannot pile up behind the lock.
            NonReentrantAsDefault();

            // 每分钟
            Schedule(() => new WxPayManager().CardMake()).WithName("CardMake").ToRunEvery(1).Minutes();
            Schedule(() => new WxPayManager().DS_ShangPinReserve()).WithName("DS_ShangPinReserve").ToRunEvery(1).Minutes();

            // 每5分钟：对账、退款
            Schedule(() => new WxPayManager().Group_RefundAgree()).WithName("Group_RefundAgree").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().wx_orderConfirm()).WithName("wx_orderConfirm").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().alipay_orderConfirm()).WithName("alipay_orderConfirm").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().wx_orderConfirmZS()).WithName("wx_orderConfirmZS").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().wx_orderRefundConfirm()).WithName("wx_orderRefundConfirm").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().wx_orderRefundQueryConfirm()).WithName("wx_orderRefundQueryConfirm").ToRunEvery(5).Minutes();
            Schedule(() => new WxPayManager().wx_orderRefundConfirmALL()).WithName("wx_orderRefundConfirmALL").ToRunEvery(5).Minutes();

            // 每10分钟
            Schedule(() => new WxPayManager().orderNOMoneyCancel()).WithName("orderNOMoneyCancel").ToRunEvery(10).Minutes();
            Schedule(() => new WxPayManager().DS_Cash()).WithName("DS_Cash").ToRunEvery(10).Minutes();

            // 每小时
            Schedule(() => new WxPayManager().wx_orderRefundClose()).WithName("wx_orderRefundClose").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().wx_orderRefundApplyClose()).WithName("wx_orderRefundApplyClose").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().Order_UserConfirm()).WithName("Order_UserConfirm").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().wx_orderShopEarning()).WithName("wx_orderShopEarning").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().EL_QuestionDoc()).WithName("EL_QuestionDoc").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().EL_QuestionApprove()).WithName("EL_QuestionApprove").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().EL_Professor()).WithName("EL_Professor").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().sendCode()).WithName("sendCode").ToRunEvery(1).Hours();
            Schedule(() => new WxPayManager().CatchImage()).WithName("CatchImage").ToRunEvery(1).Hours();

            // 每2小时：物流
            Schedule(() => new WxPayManager().Order_Tran_Query()).WithName("Order_Tran_Query").ToRunEvery(2).Hours();

            // 启动时及每100分钟：微信 access_token
            Schedule(() => new WxPayManager().AccessTokenGet()).WithName("AccessTokenGet").ToRunNow().AndEvery(100).Minutes();
            // Runs once at startup, as do the jobs on the lines above and below it, and then every
            // 100 minutes; the startup runs take jobLock one after another.
            Schedule(() => new WxPayManager().AccessTokenGetJZT()).WithName("AccessTokenGetJZT").ToRunNow().AndEvery(100).Minutes();
            Schedule(() => new WxPayManager().AccessTokenGetApp()).WithName("AccessTokenGetApp").ToRunNow().AndEvery(100).Minutes();

            // 每天
            Schedule(() => new WxPayManager().DS_PlatformDay()).WithName("DS_PlatformDay").ToRunEvery(1).Days().At(1, 0);
            // Daily jobs start at 01:00, 02:00 and 03:00; if one runs past the next hour, the next
            // waits on jobLock rather than overlapping it.
            Schedule(() => new WxPayManager().CaculateStar()).WithName("CaculateStar").ToRunEvery(1).Days().At(2, 0);
            Schedule(() => new WxPayManager().Garden_ProuductDay()).WithName("Garden_ProuductDay").ToRunEvery(1).Days().At(3, 0);
        }

        /// <summary>
        /// 另一个任务运行时，到时的任务等它结束再运行
        /// </summary>
        private new Schedule Schedule(Action job)
        {
            // This method hides Registry.Schedule, so every Schedule call in the constructor comes
            // here; the scheduler gets one action that first takes jobLock and then runs the job.
            return base.Schedule(() =>
            {
                lock (jobLock)
                {
                    // If job throws, the lock is still released and the exception goes on to the
                    // scheduler, which raises JobManager.JobException.
                    job();
                }
            });
        }
    }
}
