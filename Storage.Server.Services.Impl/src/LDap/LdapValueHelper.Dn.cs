using System.Text;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Distinguished names: the check that a value is a DN and its normal form.
/// </summary>
public static partial class LdapValueHelper
{
    /// <summary>
    /// True when the value is a DN: comma-separated attr=value pairs, each with a non-empty
    /// attribute name, such as "CN=Ann,OU=Staff,DC=corp,DC=local".
    /// </summary>
    public static bool LooksLikeDn(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var rdn in SplitDn(value))
        {
            var separator = rdn.IndexOf('=');
            if (separator <= 0 || string.IsNullOrWhiteSpace(rdn[..separator]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Normal form of a DN: each RDN trimmed, attribute names in lower case, values kept as they
    /// are, joined by commas. A value that is not a DN is returned trimmed.
    /// </summary>
    public static string NormalizeDn(string dn)
    {
        if (!LooksLikeDn(dn))
        {
            return dn?.Trim();
        }

        var parts = SplitDn(dn).Select(rdn =>
        {
            var separator = rdn.IndexOf('=');
            var name = rdn[..separator].Trim().ToLowerInvariant();
            var value = rdn[(separator + 1)..].Trim();
            return $"{name}={value}";
        });
        return string.Join(",", parts);
    }

    /// <summary>
    /// Splits a DN at the commas that are not escaped with a backslash.
    /// </summary>
    private static List<string> SplitDn(string dn)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < dn.Length; i++)
        {
            var ch = dn[i];
            if (ch == '\\' && i + 1 < dn.Length)
            {
                current.Append(ch).Append(dn[i + 1]);
                i++;
                continue;
            }

            if (ch == ',')
            {
                parts.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        parts.Add(current.ToString().Trim());
        return parts;
    }
}
