using System;

namespace Storage.Server.Dal.Federation.Entities;

/*
 * Запись из таблицы federation_servers – сервер, с которым узел ведёт федерацию.
 *
 *   AccessToken != null              → мы инициировали handshake администратором;
 *   PeerApiKey != null               → партнёр инициировал handshake на наш админский endpoint.
 */
public class FederationServerEntity
{
    /// <summary>
    /// Primary key of the row. Distinct from Uid, which identifies the peer across servers; local
    /// references use this Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Владелец записи (null = запись узла, которая к тенанту не привязана).</summary>
    public int? CustomerId { get; set; }

    /// <summary>Глобальный идентификатор пира.</summary>
    public Guid? Uid { get; set; }

    /// <summary>Человеческое имя пира.</summary>
    public string Name { get; set; }

    /// <summary>Адрес пира.</summary>
    public string BaseUrl { get; set; }

    /// <summary>API-ключ учётки администратора для исходящих запросов к пиру. Admin-only, клиент не получает.</summary>
    public string AccessToken { get; set; }

    /// <summary>Входящий API-ключ, по которому партнёр обращается к нашему узлу. Admin-only, клиент не получает.</summary>
    public string PeerApiKey { get; set; }

    /// <summary>Состояние связи.</summary>
    public FederationServerState State { get; set; }

    /// <summary>Что ЭТОТ пир выгружает к нам, JSON. NULL = не передавалось.</summary>
    public string ExportScopeJson { get; set; }

    /// <summary>Версия области импорта.</summary>
    public int? ImportScopeVersion { get; set; }

    /// <summary>Время последнего контакта.</summary>
    public DateTime? LastContactDateTime { get; set; }

    /// <summary>Время последнего синка.</summary>
    public DateTime? LastSyncDateTime { get; set; }

    /// <summary>Время создания.</summary>
    public DateTime? CreateDateTime { get; set; }

    /// <summary>Время обновления.</summary>
    public DateTime? UpdateDateTime { get; set; }
}
