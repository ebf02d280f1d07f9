/*
 * Keeps a per-method log of call timestamps and the latest value, so callers can ask how many
 * calls fell within a recent time window. Add and GetCount share the call list under a single
 * lock, and Add trims that history once it grows past a threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Common.Balancers
{
    /// <summary>
    /// Информация о вызове метода
    /// </summary>
    public sealed class BalancerMethod
    {
        public string Name { get; private set; }
        public DateTime LastCall { get; private set; }
        public IList<DateTime> Calls { get; private set; }
        public object Value { get; private set; }
        private readonly int _resizeThreshold;
        private readonly object _sync = new ();

        public BalancerMethod(string name, int resizeThreshold = 300)
        {
            _resizeThreshold = resizeThreshold;
            Name             = name;
            Calls            = new List<DateTime>();
        }

        public void Add(DateTime date, object value)
        {
            lock (_sync)
            {
                LastCall = date;
                Value    = value;
                Calls.Add(date);

                // With the default threshold of 300, the 301st call trims the list to its 100
                // newest entries.
                if (Calls.Count > _resizeThreshold)
                    Resize();
            }
        }

        public int GetCount(int seconds)
        {
            var average = DateTime.UtcNow.AddSeconds(-seconds);

            lock (_sync)
            {
                return Calls.Count(x => x >= average);
            }
        }

        private void Resize()
        {
            // These are the last 100 entries, which are the most recently added ones because Add
            // only appends.
            var items = Calls.Skip(Calls.Count - 100).Take(100).ToList();
            Calls = items;
        }
    }
}
