/*
 * Pools TCP_Driver connections that share one TCP_ConnectionSetting, whose MaxPoolSize,
 * ConnectionTimeout and PoolIdleTime go to the base pool. A scheduler job checks the pool every
 * minute and releases all entries once the pool's idle time has expired. Each new entry comes from
 * the supplied creator function or, if there is none, from the invoking TCP_Client, and is opened
 * before it is returned.
 */
using System;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// 접속 풀(Available: Driver 접속 상태, Active inUse: 실제 사용중인 접속 상태)
    /// </summary>
	public class TCP_DriverPool : ServicePoolBase<TCP_Driver>
    {
        private TimeScheduler.Job _schedulerJob;
        private Func<TCP_ConnectionSetting, TCP_Driver> _creatorFn;

        public TCP_ConnectionSetting Settings;

        public TCP_DriverPool(string name, TCP_ConnectionSetting settings, Func<TCP_ConnectionSetting, TCP_Driver> creatorFn)
            : base(name, null, settings.MaxPoolSize, settings.ConnectionTimeout, settings.PoolIdleTime)
        {
            this.Settings = settings;
            _creatorFn = creatorFn;
            // The pool is passed to the job as its state and cast back inside, so the lambda
            // captures nothing; the interval is 60000 ms.
            _schedulerJob = TimeScheduler.AddJob(60000 /*1min*/, true, state => {
                var poolMgr = (TCP_DriverPool)state;
                if (poolMgr.IsIdleTimeExpired())
                    poolMgr.ReleaseAllEntry();
            }, this);
        }
        protected override void Dispose(bool bManaged)
        {
            if (_schedulerJob != null)
            {
                // The job is removed before base disposal, so the scheduler stops reaching
                // ReleaseAllEntry through this pool.
                TimeScheduler.RemoveJob(_schedulerJob);
                _schedulerJob = null;
            }
            base.Dispose(bManaged);
        }
        public override TCP_Driver CreateEntry(object invoker, object state)
        {
            TCP_Driver driver = null;
            if (_creatorFn != null)
            {
                driver = _creatorFn.Invoke(Settings);
            }
            else
            {
                // Without a creator function, the invoker is cast to TCP_Client, and ThrowIfNull
                // rejects a null result before CreateDriver is called.
                var client = invoker as TCP_Client;
                client.ThrowIfNull("client");
                driver = client.CreateDriver(Settings);
            }
            // Open tries Settings.HostEndPoints and throws a SocketException if none connects, so
            // a driver that failed to connect is never returned.
            driver.Open();
            return driver;
        }
    }
}
