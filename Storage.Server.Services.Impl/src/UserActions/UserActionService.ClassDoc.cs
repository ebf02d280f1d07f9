using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Impl.UserActions;

/// <inheritdoc cref="IUserActionService"/>
public sealed partial class UserActionService : IUserActionService, IDisposable
{
}
