using Storage.Server.Services.Common;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// One page of the user action log with the total count of matching actions.
/// </summary>
public sealed class GetUserActionsPagesResponse : BasePagedResponse<UserActionViewItem>
{
}
