// Stand-in for DevGroup.CardDav (not served by any registry): one content line of a vCard.
namespace DevGroup.CardDav.Model.VCard;

/// <summary>
/// A content line "group.NAME;PARAM=a,b:value" with the value already unescaped for text properties.
/// </summary>
public sealed class VCardProperty
{
    public string? Group { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Parameters by upper-case name; TYPE values are kept as separate entries.</summary>
    public Dictionary<string, List<string>> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raw value as it stood on the line (escapes kept).</summary>
    public string RawValue { get; set; } = string.Empty;

    public IEnumerable<string> Types =>
        Parameters.TryGetValue("TYPE", out var values) ? values : Enumerable.Empty<string>();

    public bool HasType(string type) => Types.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

    /// <summary>The value with vCard text escapes decoded.</summary>
    public string Text => VCardText.Unescape(RawValue);

    /// <summary>The structured value split on unescaped ';' and decoded (N, ADR, ORG).</summary>
    public string[] Components => VCardText.SplitComponents(RawValue, ';').Select(VCardText.Unescape).ToArray();
}
