namespace Storage.Server.Dal.Emails;

/// <summary>
/// Kinds of DNS record checked for a mail domain; each maps onto a record type.
/// </summary>
public enum DNSRecord
{
    None = 0,
    /// <summary>
    /// MX record -> for smtp server
    /// </summary>
    MX = 1,
    /// <summary>
    /// SPF record -> for spam protection
    /// </summary>
    SPF = 2,
    /// <summary>
    /// ТХТ record -> for spam protection
    /// </summary>
    DKIM = 3
}
