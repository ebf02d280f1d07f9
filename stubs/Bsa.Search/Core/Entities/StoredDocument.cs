// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Entities), which no registry serves.
// A document as an index keeps it: id, field values and the words of each field.
using Bsa.Search.Core.Common.Interfaces;

namespace Bsa.Search.Core.Entities;

public sealed class StoredDocument
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<string>> _words = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="externalId">The caller's id.</param>
    /// <param name="fields">Field names and values; a repeated name adds its text to the field.</param>
    /// <param name="wordSelector">Splits the values into words.</param>
    public StoredDocument(string externalId, IEnumerable<KeyValuePair<string, string>> fields, IWordSelector wordSelector)
    {
        ArgumentException.ThrowIfNullOrEmpty(externalId);
        ArgumentNullException.ThrowIfNull(wordSelector);
        ExternalId = externalId;
        foreach (var (name, value) in fields ?? [])
        {
            if (string.IsNullOrEmpty(name))
                continue;
            _values[name] = _values.TryGetValue(name, out var earlier) ? earlier + " " + value : value ?? string.Empty;
        }

        foreach (var (name, value) in _values)
            _words[name] = wordSelector.Select(value);
    }

    public string ExternalId { get; }

    /// <summary>Field values by name (names compare without case).</summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>Words of one field, or of every field for "*" (each field separately).</summary>
    public IEnumerable<IReadOnlyList<string>> GetWords(string field)
    {
        if (string.IsNullOrEmpty(field) || field == "*")
            return _words.Values;
        return _words.TryGetValue(field, out var words) ? [words] : [];
    }

    /// <summary>
    /// The requested stored values: "id" gives the id, "*" every field, other names that field.
    /// </summary>
    public Dictionary<string, string> Project(IEnumerable<string> fields)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields ?? [])
        {
            if (string.IsNullOrEmpty(field))
                continue;
            if (string.Equals(field, "id", StringComparison.OrdinalIgnoreCase))
                result[field] = ExternalId;
            else if (field == "*")
                foreach (var (name, value) in _values)
                    result[name] = value;
            else if (_values.TryGetValue(field, out var value))
                result[field] = value;
        }

        return result;
    }
}
