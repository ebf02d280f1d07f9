namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Контракт расчёта effective-прав текущего ApiContext.
/// </summary>
public interface IResolvedPermissionResolver
{
    /// <summary>Рассчитать effective-права для контроллера текущего запроса.</summary>
    ResolvedPermissionResult Resolve(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context);
}
