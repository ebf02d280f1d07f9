// Stand-in for the outside library Bsa.Msa (not served by any package registry): settings read from a
// configuration section. Used by the bus to give handlers and commands their ISettings.

using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Common.Settings;

/// <summary>
/// <see cref="ISettings"/> over a set of attributes. Built from a configuration section: the values of its
/// "attributes" subsection, and the plain values beside it.
/// </summary>
public class AttributeSettings : ISettings
{
    private readonly Dictionary<string, string> _attributes;

    public AttributeSettings(string name, IEnumerable<KeyValuePair<string, string>> attributes = null)
    {
        Name = name;
        _attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (attributes != null)
        {
            foreach (var pair in attributes)
            {
                _attributes[pair.Key] = pair.Value;
            }
        }
    }

    public string Name { get; }

    public IReadOnlyDictionary<string, string> Attributes => _attributes;

    public string GetAttribute(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return _attributes.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Reads the attributes of a unit section: the plain values of the section itself (type, endpoint,
    /// schedule keys…) and then those under "attributes", which win on equal names.
    /// </summary>
    public static Dictionary<string, string> ReadAttributes(IConfigurationSection section)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (section == null)
        {
            return result;
        }

        foreach (var child in section.GetChildren())
        {
            if (child.Value != null)
            {
                result[child.Key] = child.Value;
            }
        }

        foreach (var child in section.GetSection("attributes").GetChildren())
        {
            result[child.Key] = child.Value ?? string.Join(",", child.GetChildren().Select(x => x.Value));
        }

        return result;
    }
}
