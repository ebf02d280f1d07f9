// Stand-in for the outside library Bsa.Msa (not served by any package registry): base class of the project's
// settings classes (OAuth20ServerSettings, LdapListSettings, DocumentSearchServiceSettings…), which read one
// configuration section in their parameterless constructors.

using Bsa.Msa.Common;
using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Common.Settings;

/// <summary>Settings read from one section of the program configuration (<see cref="MsaConfiguration"/>).</summary>
public abstract class SettingsBase
{
    /// <summary>Name (path) of the configuration section.</summary>
    protected abstract string SectionName { get; }

    /// <summary>
    /// The section named <see cref="SectionName"/>. When it is absent: null if <paramref name="canBeEmpty"/>,
    /// otherwise an exception naming the section.
    /// </summary>
    protected IConfigurationSection GetElement(bool canBeEmpty = false)
    {
        var section = MsaConfiguration.Current.GetSection(SectionName);
        if (section.Exists())
        {
            return section;
        }

        if (canBeEmpty)
        {
            return null;
        }

        throw new InvalidOperationException($"Section '{SectionName}' is not set in configuration.");
    }
}
