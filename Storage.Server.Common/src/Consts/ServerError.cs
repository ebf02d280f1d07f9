namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of external links, sent as the ErrorCodes of an ApiException (004 SharedService);
    /// the values are those its older copy (SharedService.OtherVersion.cs) sends for the same errors.
    /// </summary>
    public enum ServerError
    {
        /// <summary>External links are turned off for the organisation, or no link rule applies to the user.</summary>
        ExternalLinksIsDisabled = 55015,

        /// <summary>The link breaks every external link rule that applies; the keys of the first failed rule go with it.</summary>
        ExternalLinkRules = 55016
    }
}
