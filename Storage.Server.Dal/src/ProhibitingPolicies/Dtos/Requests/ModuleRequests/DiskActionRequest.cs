using Storage.Server.Contracts.Messages;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests.ModuleRequests;

/// <summary>
/// Disk-specific data for an access check. It carries only the share request.
/// </summary>
public sealed class DiskActionRequest
{
    /// <summary>
    /// Запрос действия (добавление к файлу, папка общего доступа и тд) из диска
    /// </summary>
    public ShareEntityRequest ShareEntityRequest { get; set; }
}
