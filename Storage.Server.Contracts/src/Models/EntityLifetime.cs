namespace Storage.Server.Contracts.Models;

/// <summary> Срок жизни единицы хранения </summary>
public sealed class EntityLifetime
{
    /// <summary> Идентификатор срока жизни единицы хранения </summary>
    public long Id { get; init; }

    /// <summary> Идентификатор единицы хранения (папки, файла и т.д.) </summary>
    public long EntityId { get; init; }

    /// <summary> Тип единицы хранения (папка, файл, лог и т.д.) </summary>
    public int EntityType { get; init; }

    /// <summary> Дата и время истечения срока жизни </summary>
    public DateTime ExpirationDate { get; init; }

    /// <summary> Дата и время создания записи в формате UTC </summary>
    public DateTime CreatedAt { get; init; }
}
