// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): one attribute of
// an LDAP entry with its values, each kept as raw bytes and read as UTF-8 text or bytes.

using System.Text;

namespace Novell.Directory.Ldap;

/// <summary>An attribute of an LDAP entry: a name and its values.</summary>
public class LdapAttribute
{
    private readonly List<byte[]> _values = new();

    public LdapAttribute(string attrName)
    {
        Name = attrName ?? throw new ArgumentNullException(nameof(attrName));
    }

    public LdapAttribute(string attrName, string attrString)
        : this(attrName)
    {
        AddValue(attrString);
    }

    public LdapAttribute(string attrName, byte[] attrBytes)
        : this(attrName)
    {
        AddValue(attrBytes);
    }

    public LdapAttribute(string attrName, string[] attrStrings)
        : this(attrName)
    {
        foreach (var value in attrStrings ?? Array.Empty<string>())
        {
            AddValue(value);
        }
    }

    /// <summary>Attribute name as the server returned it.</summary>
    public string Name { get; }

    /// <summary>Number of values.</summary>
    public int Size() => _values.Count;

    /// <summary>The first value as UTF-8 text, or null when there is none.</summary>
    public string StringValue => _values.Count == 0 ? null : Encoding.UTF8.GetString(_values[0]);

    /// <summary>All values as UTF-8 text.</summary>
    public string[] StringValueArray => _values.Select(value => Encoding.UTF8.GetString(value)).ToArray();

    /// <summary>The first value as bytes, or null when there is none.</summary>
    public byte[] ByteValue => _values.Count == 0 ? null : (byte[])_values[0].Clone();

    /// <summary>All values as bytes.</summary>
    public byte[][] ByteValueArray => _values.Select(value => (byte[])value.Clone()).ToArray();

    /// <summary>Adds a text value (stored as UTF-8).</summary>
    public void AddValue(string attrString)
    {
        ArgumentNullException.ThrowIfNull(attrString);
        _values.Add(Encoding.UTF8.GetBytes(attrString));
    }

    /// <summary>Adds a binary value.</summary>
    public void AddValue(byte[] attrBytes)
    {
        ArgumentNullException.ThrowIfNull(attrBytes);
        _values.Add((byte[])attrBytes.Clone());
    }

    /// <summary>The values in the form System.DirectoryServices.Protocols sends them.</summary>
    internal System.DirectoryServices.Protocols.DirectoryAttribute ToDirectoryAttribute()
    {
        var attribute = new System.DirectoryServices.Protocols.DirectoryAttribute { Name = Name };
        foreach (var value in _values)
        {
            attribute.Add(value);
        }
        return attribute;
    }

    /// <summary>Reads an attribute of a search result entry.</summary>
    internal static LdapAttribute FromDirectoryAttribute(System.DirectoryServices.Protocols.DirectoryAttribute attribute)
    {
        var result = new LdapAttribute(attribute.Name);
        foreach (byte[] value in attribute.GetValues(typeof(byte[])))
        {
            result._values.Add(value);
        }
        return result;
    }

    public override string ToString() => $"{Name}: {string.Join(", ", StringValueArray)}";
}
