namespace Storage.Server.Common
{
    /// <summary>
    /// Security switches read from the MessageSettings table (keys "Security.CanAccessProfile",
    /// "Security.CanLikeSearch", "Security.SwitchOffCheckSslCert"); a key that is not set or not a
    /// boolean keeps its default: profiles and LIKE search allowed, certificates checked.
    /// </summary>
    public sealed class SecuritySettings : ISecuritySettings
    {
        public const string CanAccessProfileKey = "Security.CanAccessProfile";
        public const string CanLikeSearchKey = "Security.CanLikeSearch";
        public const string SwitchOffCheckSslCertKey = "Security.SwitchOffCheckSslCert";

        private readonly IMessageSettingsService _messageSettingsService;

        public SecuritySettings(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
        }

        /// <inheritdoc />
        public bool CanAccessProfile => GetBool(CanAccessProfileKey, true);

        /// <inheritdoc />
        public bool CanLikeSearch => GetBool(CanLikeSearchKey, true);

        /// <inheritdoc />
        public bool SwitchOffCheckSslCert => GetBool(SwitchOffCheckSslCertKey, false);

        private bool GetBool(string key, bool def)
        {
            string value = _messageSettingsService?.GetDefault(key, null);
            return bool.TryParse(value, out bool result) ? result : def;
        }
    }
}
