using Storage.Server.Common.LocalizationErrors;

namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of server configurations, sent as the ErrorCodes of an ApiException.
    /// </summary>
    public static class ConfigurationsRules
    {
        /// <summary>The mail server has no (valid) integration settings (ApiErrors.NotSetSshIntegration).</summary>
        public const int EmailIntegrationSettingsMissing = ApiErrors.NotSetSshIntegration;
    }
}
