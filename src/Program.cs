/*
 * With no arguments, starts the scheduler and never returns; otherwise runs the named WxPayManager
 * methods once each, in order, on one shared instance. Names are matched case-sensitively against
 * public parameterless instance methods declared on WxPayManager itself. An unknown name prints
 * the sorted job list and exits with 1 before any job runs. A failing job is logged, the rest
 * still run, and the exit code becomes 1.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using FluentScheduler;
using Mydb;

namespace DataRun
{
    class Program
    {
        /// <summary>
        /// 无参数：启动定时任务，一直运行；参数：按顺序各运行一次这些任务（WxPayManager 的公共无参方法）
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                JobManager.JobStart += info => Console.WriteLine(info.StartTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + info.Name);
                JobManager.JobException += info => WriteLog.AddErrorLog(info.Name, info.Exception);
                JobManager.Initialize(new JobRegistry());
                // Keeps the process alive for the scheduler's threads; the code below is never
                // reached in this mode.
                Thread.Sleep(Timeout.Infinite);
            }

            MethodInfo[] jobs = typeof(WxPayManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetParameters().Length == 0).ToArray();
            string unknown = args.FirstOrDefault(a => !jobs.Any(m => m.Name == a));
            if (unknown != null)
            {
                Console.Error.WriteLine("没有该任务：" + unknown);
                Console.Error.WriteLine("任务：" + string.Join(" ", jobs.Select(m => m.Name).OrderBy(n => n)));
                return 1;
            }

            int exitCode = 0;
            WxPayManager manager = new WxPayManager();
            foreach (string name in args)
            {
                try
                {
                    jobs.First(m => m.Name == name).Invoke(manager, null);
                }
                catch (TargetInvocationException ex)
                {
                    WriteLog.AddErrorLog(name, ex.InnerException);
                    exitCode = 1;
                }
            }
            return exitCode;
        }
    }
}
