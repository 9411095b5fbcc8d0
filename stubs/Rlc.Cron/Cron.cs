// Stand-in for the Rlc.Cron library, which no registry serves: only the members that SPackup calls.
// The cron line is parsed, and its next occurrence found, by NCrontab.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NCrontab;

namespace Rlc.Cron
{
    public class CronSchedule
    {
        private CrontabSchedule schedule;

        public static CronSchedule Parse(string cron)
        {
            return new CronSchedule { schedule = CrontabSchedule.Parse(cron) };
        }

        public DateTime GetNextOccurrence(DateTime after)
        {
            return schedule.GetNextOccurrence(after);
        }
    }

    public class CronObjectDataContext
    {
        public object Object;
        public List<CronSchedule> CronSchedules;
        public DateTime LastTrigger;
    }

    public class CronObject
    {
        public delegate void CronEvent(CronObject cronObject);
        public event CronEvent OnCronTrigger;

        private readonly CronObjectDataContext context;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public CronObject(CronObjectDataContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Raises OnCronTrigger at each next occurrence after LastTrigger, until Stop()
        /// </summary>
        public void Start()
        {
            stopped.Reset();
            Thread thread = new Thread(() =>
            {
                DateTime next = NextOccurrence();
                // Waits at most an hour at a time: WaitOne takes no more than about 24 days.
                while (!stopped.WaitOne(TimeSpan.FromTicks(Math.Clamp((next - DateTime.Now).Ticks, 0, TimeSpan.TicksPerHour))))
                {
                    if (DateTime.Now < next)
                        continue;
                    context.LastTrigger = next;
                    OnCronTrigger?.Invoke(this);
                    next = NextOccurrence();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private DateTime NextOccurrence()
        {
            return context.CronSchedules.Min(s => s.GetNextOccurrence(context.LastTrigger));
        }

        public void Stop()
        {
            stopped.Set();
        }
    }
}
