using System;
using System.Globalization;
using System.Text;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Conversions of LDAP values: filter escaping, objectGUID and objectSid to text, the account
/// "blocked" flag, values for the log and the check of group settings.
/// </summary>
public static partial class LdapValueHelper
{
    /// <summary>
    /// Values of longer attributes are cut to this many characters in the log.
    /// </summary>
    private const int MaxLogValueLength = 120;

    /// <summary>
    /// Escapes a value for an LDAP search filter (RFC 4515): \ * ( ) and NUL become \XX, so a value
    /// can't change the filter. Null and empty are returned as they are.
    /// </summary>
    public static string EscapeFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\':
                    builder.Append(@"\5c");
                    break;
                case '*':
                    builder.Append(@"\2a");
                    break;
                case '(':
                    builder.Append(@"\28");
                    break;
                case ')':
                    builder.Append(@"\29");
                    break;
                case '\0':
                    builder.Append(@"\00");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns a GUID in text form into the objectGUID filter value: its 16 bytes in the order the
    /// directory stores them, each as \XX. Returns null when the text is not a GUID.
    /// </summary>
    public static string GuidToFilterValue(string guid)
    {
        if (!Guid.TryParse(guid, out var value))
        {
            return null;
        }

        var builder = new StringBuilder(16 * 3);
        foreach (var b in value.ToByteArray())
        {
            builder.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reads an objectGUID value (16 bytes) as a GUID string; returns null for null or a value of
    /// another length.
    /// </summary>
    public static string ConvertGuidToString(byte[] guidBytes)
    {
        if (guidBytes is not { Length: 16 })
        {
            return null;
        }

        return new Guid(guidBytes).ToString();
    }

    /// <summary>
    /// Reads an objectSid value as its "S-1-5-21-…" string (MS-DTYP 2.4.2). Returns null for null
    /// or bytes too short for the sub-authority count they declare.
    /// </summary>
    public static string ConvertSidToString(byte[] sidBytes)
    {
        if (sidBytes == null || sidBytes.Length < 8)
        {
            return null;
        }

        int subAuthorityCount = sidBytes[1];
        if (sidBytes.Length < 8 + subAuthorityCount * 4)
        {
            return null;
        }

        var strSid = new StringBuilder();
        strSid.Append("S-");
        strSid.Append(sidBytes[0].ToString(CultureInfo.InvariantCulture));

        // The identifier authority is six bytes, most significant first; above 32 bits it is
        // written in hex.
        long authority = 0;
        for (int i = 2; i < 8; i++)
        {
            authority = (authority << 8) | sidBytes[i];
        }

        strSid.Append('-');
        strSid.Append(authority >= 1L << 32
            ? "0x" + authority.ToString("X12", CultureInfo.InvariantCulture)
            : authority.ToString(CultureInfo.InvariantCulture));

        for (int i = 0; i < subAuthorityCount; i++)
        {
            uint subAuthority = BitConverter.ToUInt32(sidBytes, 8 + i * 4);
            strSid.Append('-');
            strSid.Append(subAuthority.ToString(CultureInfo.InvariantCulture));
        }

        return strSid.ToString();
    }

    /// <summary>
    /// Reads the "blocked" flag of an account. A userAccountControl number is blocked when it has
    /// ACCOUNTDISABLE (2) set; otherwise "true"/"false" and "1" are read. Returns false (and the
    /// user stays as is) for an empty or unreadable value.
    /// </summary>
    public static bool TryParseBlocked(string input, out bool isBlocked)
    {
        isBlocked = false;
        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var userAccountControl))
        {
            //2	ACCOUNTDISABLE
            //65536	DONT_EXPIRE_PASSWORD
            if ((userAccountControl & 2) > 0)
            {
                isBlocked = true;
                return true;
            }
        }

        if (bool.TryParse(input, out isBlocked))
        {
            return true;
        }

        if (input == "1")
        {
            isBlocked = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The value of an attribute as it may go into the log: empty for any attribute whose name
    /// contains "password", and cut to 120 characters otherwise.
    /// </summary>
    public static string ToLogValue(string attributeName, string value)
    {
        if (attributeName != null && attributeName.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return !string.IsNullOrWhiteSpace(value) && value.Length > MaxLogValueLength
            ? value.Substring(0, MaxLogValueLength)
            : value;
    }

    /// <summary>
    /// What is missing from the group settings for groups to be read: the group DN, the group
    /// filter, the group mapping and its Uid and Name fields. Null when nothing is missing.
    /// </summary>
    public static string GetGroupSettingsError(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.GroupDn))
        {
            return "GroupDn is empty";
        }

        if (string.IsNullOrWhiteSpace(settings.GroupFilter))
        {
            return "GroupFilter is empty";
        }

        if (settings.GroupMapping == null)
        {
            return "Group mapping is empty";
        }

        if (string.IsNullOrWhiteSpace(settings.GroupMapping.Uid))
        {
            return "Group mapping field Uid is empty";
        }

        if (string.IsNullOrWhiteSpace(settings.GroupMapping.Name))
        {
            return "Group mapping field Name is empty";
        }

        return null;
    }
}
