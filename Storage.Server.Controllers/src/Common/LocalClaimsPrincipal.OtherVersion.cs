using System.Security.Claims;
using System.Security.Principal;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Класс-обертка над классом <see cref="ClaimsPrincipal">ClaimsPrincipal</see>.
/// Класс предоставляет  возможность извлечь данные пользователя из <see cref="IIdentity" />
/// </summary>
public sealed class LocalClaimsPrincipal : ClaimsPrincipal, IIdentity
{
  private readonly IIdentity _identity;

  public LocalClaimsPrincipal(IIdentity identity) : base(identity)
  {
    _identity = identity;
  }

  public string AuthenticationType => _identity.AuthenticationType;

  public bool IsAuthenticated => _identity.IsAuthenticated;

  /// <summary>
  /// Hides ClaimsPrincipal.Name; this applies only when called through this type.
  /// </summary>
  public new string? Name => _identity?.Name;

  /// <summary>
  /// Исходный <see cref="IIdentity" />, переданный в конструктор.
  /// </summary>
  public IIdentity CurrentIdentity => _identity;
}
