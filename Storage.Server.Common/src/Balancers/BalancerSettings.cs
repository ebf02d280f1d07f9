namespace Storage.Server.Common.Balancers
{
    /// <summary>
    /// Limits read from the MessageSettings table: the key named after the operation holds the
    /// window in seconds (default 60), "&lt;name&gt;.MaxCalls" the calls allowed in it (default 1).
    /// </summary>
    public sealed class BalancerSettings : IBalancerSettings
    {
        public const int DefaultPeriodSeconds = 60;
        public const int DefaultMaxCalls = 1;

        private readonly IMessageSettingsService _messageSettingsService;

        public BalancerSettings(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
        }

        /// <inheritdoc />
        public int GetPeriodSeconds(string name)
        {
            return GetPositive(name, DefaultPeriodSeconds);
        }

        /// <inheritdoc />
        public int GetMaxCalls(string name)
        {
            return GetPositive(name + ".MaxCalls", DefaultMaxCalls);
        }

        private int GetPositive(string key, int def)
        {
            string value = _messageSettingsService?.GetDefault(key, null);
            return int.TryParse(value, out int result) && result > 0 ? result : def;
        }
    }
}
