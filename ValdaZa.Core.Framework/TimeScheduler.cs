using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Runs actions after a delay, once or repeatedly, on the thread pool.
    /// </summary>
    public static class TimeScheduler
    {
        public class Job
        {
            internal Timer Timer;
        }

        /// <summary>
        /// Keeps each job, and so its Timer, referenced so the timer is not garbage collected
        /// before it fires.
        /// </summary>
        private static readonly ConcurrentDictionary<Job, bool> _jobs = new ConcurrentDictionary<Job, bool>();

        public static Job AddJob(int dueTime, Action<object> action, object state)
        {
            return AddJob(dueTime, false, action, state);
        }

        public static Job AddJob(int dueTime, bool repeat, Action<object> action, object state)
        {
            var job = new Job();
            _jobs[job] = true;
            // Repeating jobs use dueTime as the period too; one-shot jobs fire once.
            job.Timer = new Timer(_ =>
            {
                // One-shot jobs leave the table before running, so a later RemoveJob finds nothing
                // and does nothing.
                if (!repeat)
                    RemoveJob(job);
                try
                {
                    action(state);
                }
                catch (Exception ex)
                {
                    // Caught so that a failing action does not escape onto the timer thread.
                    AppConfig.Log("TimeScheduler job failed", ex);
                }
            }, null, dueTime, repeat ? dueTime : Timeout.Infinite);
            return job;
        }

        public static void RemoveJob(Job job)
        {
            bool removed;
            if (job != null && _jobs.TryRemove(job, out removed))
                job.Timer.Dispose();
        }
    }
}
