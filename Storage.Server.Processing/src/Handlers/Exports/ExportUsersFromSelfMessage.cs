using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Processing.Handlers.Exports;

/// <summary>
/// Содержит пространство, его пользователей и роли, которые надо экспортировать
/// </summary>
public sealed class ExportUsersFromSelfMessage
{
    /// <summary>
    /// Коллекция пользователей для экспорта
    /// </summary>
    public List<User> Users { get; set; }
    /// <summary>
    /// Коллекция ролей для экспорта
    /// </summary>
    public List<Role> Roles { get; set; }
    /// <summary>
    /// Пространство для экспорта
    /// </summary>
    public Customer Customer { get; set; }
}
