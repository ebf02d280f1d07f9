using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Customers;

/// <summary>
/// Минимальная валидация доступа к пользовательским объектам в сценариях,
/// где суррогатный id должен быть дополнительно проверен по customer_id.
/// </summary>
public interface ICustomerScopeAccessService
{
    /// <summary>
    /// Проверяет, может ли пользователь работать в пределах указанного customer.
    /// </summary>
    bool HasAccess(User user, int customerId);

    /// <summary>
    /// Проверяет, имеет ли пользователь глобальный доступ без привязки к клиенту.
    /// </summary>
    bool HasGlobalAccess(User user);
	
	/// <summary>
    /// Получает список id клиентов, доступных пользователю
    /// </summary>
    List<int> GetAccessibleCustomerIds(User user);
}
