// Stand-in for DevGroup.CardDav (not served by any registry): the sync token of sync-collection reports.
using System.Globalization;

namespace DevGroup.CardDav.Data;

/// <summary>
/// Parsed form of a sync token "ticks:contactId:nextOffset" (also accepted as a full URL ending with it).
/// Ticks is the change mark handed back as <c>AddressBookCardRequest.Etag</c>.
/// </summary>
public readonly record struct SyncToken(long Ticks, long ContactId, int NextOffset)
{
    public const string UrlPrefix = "http://sabre.io/ns/sync/";

    public override string ToString() =>
        string.Join(':', Ticks.ToString(CultureInfo.InvariantCulture), ContactId.ToString(CultureInfo.InvariantCulture), NextOffset.ToString(CultureInfo.InvariantCulture));

    /// <summary>Reads "ticks[:contactId[:offset]]", optionally behind <see cref="UrlPrefix"/>; false for anything else.</summary>
    public static bool TryParse(string? text, out SyncToken token)
    {
        token = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var slash = value.LastIndexOf('/');
        if (slash >= 0)
        {
            value = value[(slash + 1)..];
        }

        var parts = value.Split(':');
        if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
        {
            return false;
        }

        long contactId = 0;
        int offset = 0;
        if (parts.Length > 1 && !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out contactId))
        {
            return false;
        }

        if (parts.Length > 2 && !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out offset))
        {
            return false;
        }

        token = new SyncToken(ticks, contactId, offset);
        return true;
    }
}
