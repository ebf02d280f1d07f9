// Stand-in for DevGroup.iCalendar (not served by any registry): the ETags of the objects of one calendar.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DevGroup.iCalendar.CalDav.Server.Core.Tables;

/// <summary>
/// UID → last change of every object of a calendar, built from one listing, so PROPFIND, REPORT and GET
/// hand out the same ETag for an object. The collection tag (getctag) is a hash over the whole table.
/// </summary>
public sealed class EtagTable
{
    private readonly Dictionary<string, DateTime> _changes = new(StringComparer.Ordinal);

    public EtagTable(IEnumerable<ICalendarObject> objects)
    {
        foreach (var item in objects ?? Enumerable.Empty<ICalendarObject>())
        {
            if (item == null || string.IsNullOrEmpty(item.UID))
            {
                continue;
            }

            // The first row of a UID is kept, as the listing gives the master first.
            _changes.TryAdd(item.UID, item.LastModified ?? DateTime.MinValue);
        }
    }

    public IReadOnlyCollection<string> Uids => _changes.Keys;

    public bool Contains(string uid) => _changes.ContainsKey(uid);

    public DateTime? GetChange(string uid) => _changes.TryGetValue(uid, out var value) ? value : null;

    /// <summary>Quoted ETag of an object, or null when it is not in the table.</summary>
    public string? GetEtag(string uid) => _changes.TryGetValue(uid, out var value) ? FormatEtag(value) : null;

    public static string FormatEtag(DateTime change) => "\"" + change.Ticks.ToString(CultureInfo.InvariantCulture) + "\"";

    /// <summary>Quoted ETag from content, for objects not in the table.</summary>
    public static string ContentEtag(string content) =>
        "\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty))) + "\"";

    /// <summary>Changes whenever an object is added, changed or removed.</summary>
    public string CollectionTag()
    {
        var sb = new StringBuilder();
        foreach (var pair in _changes.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            sb.Append(pair.Key).Append(':').Append(pair.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        return "\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString()))) + "\"";
    }
}
