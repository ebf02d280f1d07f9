using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary> Сообщение об изменении прав доступа пользователя к документу </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class DocumentAccessChangedMessage
{
    ///<summary> Идентификатор документа </summary>
    public long DocumentId { get; set; }

    ///<summary> Идентификатор пользователя </summary>
    public long UserId { get; set; }

    ///<summary> Тип изменения доступа (удалён или изменён) </summary>
    public DocumentAccessChangeType ChangeType { get; set; }

    /// <summary> Идентификатор корреляции для трассировки </summary>
    public string CorrelationId { get; set; } = null!;
}
