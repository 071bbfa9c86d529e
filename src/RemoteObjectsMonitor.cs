namespace Intel.DAL.MasterFrame.Utils
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using System.Threading;

    /// <summary>
    /// Sponsors the marshaled objects, so that their leases do not run out while they stay
    /// connected however long their clients are idle. Sponsoring starts a set delay after an object
    /// is marshaled and ends when it is disconnected. At each beat the monitor renews the leases of
    /// the objects it sponsors.
    /// </summary>
    public static class RemoteObjectsMonitor
    {
        static readonly Dictionary<object, DateTime> _sponsorFrom = new Dictionary<object, DateTime>();
        static Timer _timer;
        static int _postponeMs;
        static TimeSpan _leaseTime;
        static ILog _logger;

        /// <summary>The monitor's heartbeat is a quarter of LifetimeServices.LeaseTime.</summary>
        public static void CalculateAndSetMonitorPeriod()
        {
            TimeSpan period = TimeSpan.FromTicks(LifetimeServices.LeaseTime.Ticks / 4);
            lock (_sponsorFrom)
            {
                if (_timer == null)
                {
                    _timer = new Timer(Beat);
                }
                _timer.Change(period, period);
            }
        }

        public static void SetParameters(int postponeMs, TimeSpan leaseTime, ILog logger)
        {
            lock (_sponsorFrom)
            {
                _postponeMs = postponeMs;
                _leaseTime = leaseTime;
                _logger = logger;
            }
        }

        internal static void Add(MarshalByRefObject obj)
        {
            lock (_sponsorFrom)
            {
                if (!_sponsorFrom.ContainsKey(obj))
                {
                    _sponsorFrom.Add(obj, DateTime.UtcNow.AddMilliseconds(_postponeMs));
                }
            }
        }

        internal static void Remove(object obj)
        {
            lock (_sponsorFrom)
            {
                if (_sponsorFrom.Remove(obj) && _logger != null)
                {
                    _logger.DebugFormat("RemoteObjectsMonitor: {0} was disconnected; no longer sponsored.", obj.GetType());
                }
            }
        }

        static void Beat(object state)
        {
            lock (_sponsorFrom)
            {
                foreach (KeyValuePair<object, DateTime> entry in _sponsorFrom)
                {
                    // Objects with no lease, such as the server itself, live for ever and are left alone.
                    ILease lease = (ILease)RemotingServices.GetLifetimeService((MarshalByRefObject)entry.Key);
                    if (entry.Value <= DateTime.UtcNow && lease != null)
                    {
                        lease.Renew(_leaseTime);
                    }
                }
            }
        }
    }
}
