using System;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// The objectGUID text that older code stored as an external id.
/// </summary>
public static partial class LdapValueHelper
{
    /// <summary>
    /// Older code wrote an objectGUID as its 16 bytes read in the order the directory stores them
    /// (big-endian), where <see cref="ConvertGuidToString"/> reads the first three fields the other
    /// way round. Turns a GUID uid into that older text; returns null when the uid is not a GUID.
    /// </summary>
    public static string GetLegacyGuidString(string uid)
    {
        if (string.IsNullOrEmpty(uid) || !Guid.TryParse(uid, out var guid))
        {
            return null;
        }

        return new Guid(guid.ToByteArray(), bigEndian: true).ToString();
    }
}
