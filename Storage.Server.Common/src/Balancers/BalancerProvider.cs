using System;
using System.Collections.Concurrent;

namespace Storage.Server.Common.Balancers
{
    /// <summary>
    /// Counts the calls of each operation and key in memory (<see cref="BalancerMethod"/>) and
    /// refuses calls beyond the limits of <see cref="IBalancerSettings"/>.
    /// </summary>
    public sealed class BalancerProvider : IBalancerProvider
    {
        private readonly IBalancerSettings _settings;
        private readonly ConcurrentDictionary<string, BalancerMethod> _methods = new();
        private readonly object _sync = new();

        public BalancerProvider(IBalancerSettings settings)
        {
            _settings = settings;
        }

        /// <inheritdoc />
        public bool CanSendValue(string name, string key, object value)
        {
            ArgumentNullException.ThrowIfNull(name);

            string methodKey = name + "|" + key;
            BalancerMethod method = _methods.GetOrAdd(methodKey, k => new BalancerMethod(k));

            lock (_sync)
            {
                if (method.GetCount(_settings.GetPeriodSeconds(name)) >= _settings.GetMaxCalls(name))
                    return false;

                method.Add(DateTime.UtcNow, value);
                return true;
            }
        }
    }
}
