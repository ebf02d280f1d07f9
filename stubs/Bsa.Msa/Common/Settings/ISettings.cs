// Stand-in for the outside library Bsa.Msa (not served by any package registry): the settings handed to a
// message handler or command. Written from how the handlers and commands of the project read it.

namespace Bsa.Msa.Common.Settings;

/// <summary>
/// The settings of one handler or command: its name and its attributes (string values by name), as written in
/// the "services" section of the configuration.
/// </summary>
public interface ISettings
{
    /// <summary>Name of the unit the settings belong to (the handler or command type name).</summary>
    string Name { get; }

    /// <summary>All attributes, by name (case-insensitive).</summary>
    IReadOnlyDictionary<string, string> Attributes { get; }

    /// <summary>The attribute's value, or null when it is not set.</summary>
    string GetAttribute(string name);
}
