namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of product notifications, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiExceptionCode
    {
        /// <summary>The feature works only on the hosted (SaaS) edition.</summary>
        SaasOnlyFeature = 66001,

        /// <summary>The product notification has no UpdateInfo.</summary>
        ProductNotificationCheckError = 66002
    }
}
