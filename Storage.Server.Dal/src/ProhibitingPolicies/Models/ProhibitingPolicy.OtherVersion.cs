using System.Collections.Generic;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;
/// <summary>
/// Политика запрета
/// </summary>
public sealed class ProhibitingPolicy
{
    /// <summary>
    /// Id политики
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование политики
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание политики
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Id арендатора
    /// </summary>
    public long CustomerId { get; set; }

    /// <summary>
    /// Исключение для выбранных пользователей
    /// </summary>
    public bool? ExcludeForSelectedMembers { get; set; }

    /// <summary>
    /// Запреты
    /// </summary>
    public ICollection<ProhibitingPolicyRule> Prohibitions { get; set; }
}
