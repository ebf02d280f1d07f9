namespace Storage.Server.Dal.Emails;

/// <summary>
/// Record types as stored in DNS; SPF and DKIM are both TXT.
/// </summary>
public enum DNSRecordType
{
    None = 0,
    /// <summary>
    /// MX record -> for smtp server
    /// </summary>
    MX = 1,
    /// <summary>
    /// ТХТ record -> for spam protection
    /// </summary>
    TXT = 2,
}
