using System.Collections.Concurrent;

namespace LandaLin.Core
{
    /// <summary>
    /// Performance monitoring: counts the calls of each page in memory.
    /// </summary>
    public class MonitoringClass
    {
        private static readonly ConcurrentDictionary<string, long> counters = new ConcurrentDictionary<string, long>();

        private void Add(string counter, long amount = 1)
        {
            counters.AddOrUpdate(counter, amount, (key, value) => value + amount);
        }

        public void ErrorPageCall() { Add("ErrorPage"); }

        public void AccountProfileCall() { Add("AccountProfile"); }
        public void AccountProfileSuccessCall() { Add("AccountProfileSuccess"); }
        public void AccountProfileResponseTime(long ticks) { Add("AccountProfileTicks", ticks); }
    }
}
