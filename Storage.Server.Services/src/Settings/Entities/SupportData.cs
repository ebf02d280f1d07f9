using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Support contacts an organisation shows its users. The server only stores the block and hands it
/// to the client, so every field the client sent is kept as it is.
/// </summary>
public sealed class SupportData
{
    /// <summary>
    /// Fields of the block, by name.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();

    public SupportData Clone()
    {
        var copy = new SupportData();
        if (Values != null)
        {
            foreach (var (name, value) in Values)
            {
                copy.Values[name] = value?.DeepClone();
            }
        }

        return copy;
    }
}
