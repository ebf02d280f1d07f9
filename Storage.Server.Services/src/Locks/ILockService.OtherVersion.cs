using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Locks;

/// <summary>
/// Сервис блокировок
/// </summary>
public class ILockService
{

}
