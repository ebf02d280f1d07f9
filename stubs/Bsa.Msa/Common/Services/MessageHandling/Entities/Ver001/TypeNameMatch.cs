// Stand-in for the outside library Bsa.Msa (not served by any package registry): how a type named in the
// "services" configuration is matched to a handler or command type.

namespace Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;

/// <summary>Matches a configured type name (full, short or assembly-qualified) to a type.</summary>
public static class TypeNameMatch
{
    public static bool Matches(string configured, Type type)
    {
        if (string.IsNullOrWhiteSpace(configured) || type == null)
        {
            return false;
        }

        var name = configured.Split(',')[0].Trim();
        return string.Equals(name, type.FullName, StringComparison.Ordinal)
               || string.Equals(name, type.Name, StringComparison.Ordinal);
    }
}
