namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Keys of the external link rule errors, sent by name (nameof) with ServerError.ExternalLinkRules (004 SharedService);
    /// the client shows its own localized text for each. Only the names are sent, the numbers are not used.
    /// </summary>
    public enum ExternalLinksLocalizationKeys
    {
        /// <summary>The rule asks for a password and none was given.</summary>
        EmptyPassword,

        /// <summary>The password is shorter than the rule's minimum length.</summary>
        PasswordLength,

        /// <summary>The password lacks a lower-case letter.</summary>
        ShouldHaveSmall,

        /// <summary>The password lacks a capital letter.</summary>
        ShouldHaveCapital,

        /// <summary>The password lacks a digit.</summary>
        ShouldHaveNumber,

        /// <summary>The rule asks for an expiration date and none was given.</summary>
        EmptyExpiration,

        /// <summary>The expiration date is further away than the rule's maximum active period.</summary>
        ExceedExpiration,

        /// <summary>The access type of the link is not among the rule's access types.</summary>
        InvalidAccesType
    }
}
