/*
 * Adapts a JWT access token and its user to IIdentity. The constructor rejects a null token and
 * throws ApiException with NotAcceptable when the user is missing, then links apiContext to the
 * user and copies the token string into it. The device is loaded from the repository only on first
 * access to Device and then cached.
 */
using System;
using System.Security.Principal;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Impl.Auth;

namespace Storage.Server.Controllers.Common
{
  public sealed class UserIdentity : IIdentity
  {
    private readonly IDeviceRepository _deviceRepository;

    private readonly string _authenticationType;

    private readonly AccessToken _accessToken;
    private User _user;
    private Device _device;

    public UserIdentity(AccessToken accessToken, User user, IDeviceRepository deviceRepository, ApiContext apiContext = null)
    {
      ArgumentNullException.ThrowIfNull(accessToken);

      if (user is null)
      {
        throw new ApiException(ApiStatusCode.NotAcceptable, $"Not found user for access token: {accessToken};ipAddress:{apiContext?.Ip}");
      }

      _authenticationType = "Jwt";
      _accessToken = accessToken;
      _user = user;
      // Assigned even when apiContext is null, which replaces any context the user already had.
      _user.ApiContext = apiContext;
      if (apiContext != null)
      {
        apiContext.Token = accessToken.Token;
      }

      _deviceRepository = deviceRepository;
    }

    public string AuthenticationType => _authenticationType;

    /// <summary>
    /// Re-evaluated on every read against the current UTC time, so the identity can stop being
    /// authenticated during its lifetime.
    /// </summary>
    public bool IsAuthenticated => _accessToken is not null && AccessTokenValidity.IsStatusAcceptable(_accessToken, DateTime.UtcNow);

    public long UserId => _accessToken.UserId;

    public string Name => User?.Name;

    public User User => _user;
    public Device Device
    {
      get
      {
        if (_device == null &&
            _accessToken?.DeviceId != null)
        {
          _device = _deviceRepository.GetById(_accessToken.DeviceId.Value);
        }

        return _device;
      }
    }

    /// <summary>
    /// Prefers an already loaded device's Id, else the token's DeviceId, without triggering the
    /// repository load.
    /// </summary>
    public long? DeviceId => _device?.Id ??
                             (_accessToken?.DeviceId is null
                              ? null
                              : _accessToken.DeviceId);

    public AccessToken AccessToken => _accessToken;
  }
}
