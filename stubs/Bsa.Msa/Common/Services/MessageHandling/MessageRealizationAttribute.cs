// Stand-in for the outside library Bsa.Msa (not served by any package registry): the attribute that names and
// describes a message handler ([MessageRealization("IndexingDocument", "…")] in the project).

namespace Bsa.Msa.Common.Services.MessageHandling;

/// <summary>
/// Names a handler and says what it does. The bus uses the name as the handler's queue (subscription
/// endpoint) when the configuration sets none.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class MessageRealizationAttribute : Attribute
{
    public MessageRealizationAttribute(string name, string description = null)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }
}
