// Stand-in for FluentScheduler, which is not served here: the members that DataRun's registry and Program call.
// Each schedule runs on its own timer; a job that throws raises JobException and the others go on.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FluentScheduler
{
    public class Registry
    {
        internal readonly List<Schedule> Schedules = new List<Schedule>();
        private bool nonReentrant;

        // a run still going when its next time comes is not started again
        public void NonReentrantAsDefault()
        {
            nonReentrant = true;
        }

        public Schedule Schedule(Action job)
        {
            Schedule schedule = new Schedule(job, nonReentrant);
            Schedules.Add(schedule);
            return schedule;
        }
    }

    public class Schedule
    {
        private readonly Action job;
        private readonly bool nonReentrant;
        private int running;
        private Timer timer;
        internal string Name;
        internal bool RunNow;
        internal TimeSpan Interval;
        internal TimeSpan? At;

        internal Schedule(Action job, bool nonReentrant)
        {
            this.job = job;
            this.nonReentrant = nonReentrant;
        }

        public Schedule WithName(string name)
        {
            Name = name;
            return this;
        }

        public Schedule ToRunNow()
        {
            RunNow = true;
            return this;
        }

        public TimeUnit AndEvery(int interval)
        {
            return new TimeUnit(this, interval);
        }

        public TimeUnit ToRunEvery(int interval)
        {
            return new TimeUnit(this, interval);
        }

        internal void Start()
        {
            TimeSpan due = RunNow ? TimeSpan.Zero : Interval;
            if (At.HasValue)
            {
                DateTime next = DateTime.Today + At.Value;
                due = (next > DateTime.Now ? next : next.AddDays(1)) - DateTime.Now;
            }
            timer = new Timer(state => Run(), null, due, Interval);
        }

        private void Run()
        {
            if (nonReentrant && Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                return;
            }
            try
            {
                JobManager.OnStart(new JobStartInfo { Name = Name, StartTime = DateTime.Now });
                job();
            }
            catch (Exception ex)
            {
                JobManager.OnException(new JobExceptionInfo { Name = Name, Exception = ex });
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }
    }

    public class TimeUnit
    {
        private readonly Schedule schedule;
        private readonly int interval;

        internal TimeUnit(Schedule schedule, int interval)
        {
            this.schedule = schedule;
            this.interval = interval;
        }

        public void Minutes()
        {
            schedule.Interval = TimeSpan.FromMinutes(interval);
        }

        public void Hours()
        {
            schedule.Interval = TimeSpan.FromHours(interval);
        }

        public DayUnit Days()
        {
            schedule.Interval = TimeSpan.FromDays(interval);
            return new DayUnit(schedule);
        }
    }

    public class DayUnit
    {
        private readonly Schedule schedule;

        internal DayUnit(Schedule schedule)
        {
            this.schedule = schedule;
        }

        public void At(int hours, int minutes)
        {
            schedule.At = new TimeSpan(hours, minutes, 0);
        }
    }

    public class JobStartInfo
    {
        public string Name { get; set; }

        public DateTime StartTime { get; set; }
    }

    public class JobExceptionInfo
    {
        public string Name { get; set; }

        public Exception Exception { get; set; }
    }

    public static class JobManager
    {
        /// <summary>
        /// This stub offers only Initialize for starting jobs; the library's JobManager also has
        /// members to stop all jobs or remove one by name.
        /// </summary>
        private static readonly List<Schedule> running = new List<Schedule>();

        public static event Action<JobStartInfo> JobStart;

        public static event Action<JobExceptionInfo> JobException;

        public static void Initialize(params Registry[] registries)
        {
            foreach (Registry registry in registries)
            {
                foreach (Schedule schedule in registry.Schedules)
                {
                    running.Add(schedule);
                    schedule.Start();
                }
            }
        }

        internal static void OnStart(JobStartInfo info)
        {
            JobStart?.Invoke(info);
        }

        internal static void OnException(JobExceptionInfo info)
        {
            JobException?.Invoke(info);
        }
    }
}
