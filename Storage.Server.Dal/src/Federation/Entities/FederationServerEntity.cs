namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Сервер федерации.
/// </summary>
public sealed class FederationServerEntity
{
    /// <summary>
    /// Local row ID. Uid is the identity shared across servers.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Стабильный глобальный UID сервера.</summary>
    public Guid Uid { get; set; }

    /// <summary>Имя сервера.</summary>
    public string? Name { get; set; }

    /// <summary>Endpoint пира; home — собственный.</summary>
    public string? Endpoint { get; set; }

    /// <summary>Thumbprint service-сертификата пира.</summary>
    public string? ServiceKeyThumbprint { get; set; }

    /// <summary>Локальный ID связанного тенанта.</summary>
    public int? LinkedCustomerId { get; set; }

    /// <summary>ID тенанта реплики, выделенного под этот сервер.</summary>
    public int? ReplicaCustomerId { get; set; }

    /// <summary>OAuth client_id.</summary>
    public string? OAuthClientId { get; set; }

    /// <summary>Собственный service key home.</summary>
    public string? OwnServiceKey { get; set; }

    /// <summary>Собственный OAuth client_secret home.</summary>
    public string? OwnOAuthClientSecret { get; set; }
    
    /// <summary>Интервал опроса changes-endpoint (секунды).</summary>
    public int? PollSeconds { get; set; }

    /// <summary>
    /// true — собственная строка home в таблице federation_server.
    /// </summary>
    public bool IsSelf { get; set; }

    /// <summary>
    /// JSON скоупа репликации наружу.
    /// </summary>
    public string? ExportScopeJson { get; set; }

    /// <summary>Версия нашего скоупа наружу.</summary>
    public long ExportScopeVersion { get; set; }

    /// <summary>Версия последнего пересчёта нашего входящего скоупа.</summary>
    public long ImportScopeVersion { get; set; }

    /// <summary>Жизненный цикл сервера федерации.</summary>
    public FederationServerState State { get; set; }

    /// <summary>Время последнего успешного контакта; NULL — контакта не было.</summary>
    public DateTime? LastContactAt { get; set; }

    /// <summary>Время создания записи сервера.</summary>
    public DateTime CreatedAt { get; set; }
}
