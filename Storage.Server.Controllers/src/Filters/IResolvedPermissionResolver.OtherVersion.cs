using Microsoft.AspNetCore.Mvc.Filters;

namespace Storage.Server.Controllers.Filters
{
  /// <summary>
  /// Резолвит <see cref="ResolvedPermissionResult"/> для одного action за вызов.
  /// </summary>
  public interface IResolvedPermissionResolver
  {
    ResolvedPermissionResult Resolve(ActionExecutingContext context);
  }
}
