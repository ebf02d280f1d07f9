using System;

namespace Storage.Server.Services.Locks;

/// <summary>
/// Сервис процессов
/// </summary>
public interface IProcessRegistryService
{
    /// <summary>
    /// Событие сброса регистрации
    /// </summary>
    event Action RegistrationReset;

    /// <summary>
    /// Идентификатор процесса
    /// </summary>
    Guid ProcessId { get; }
}
