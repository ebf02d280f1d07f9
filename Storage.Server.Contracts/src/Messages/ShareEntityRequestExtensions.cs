/*
 * Builds the list of users to notify for a share request. It takes the direct user ids, adds the
 * users of each role through a caller-supplied lookup, removes duplicates and drops the sender.
 */
namespace Storage.Server.Contracts.Messages;

public static class ShareEntityRequestExtensions
{
    /// <summary>
    /// Null or empty UserIds and RoleIds add nothing, so a request with neither gives an empty
    /// list.
    /// </summary>
    public static List<long> GetNotificationUserIds(this ShareEntityRequest request, Func<long, IEnumerable<long>> getRoleUserIds)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(getRoleUserIds);

        var userIds = new List<long>();

        if (request.UserIds is { Count: > 0 })
        {
            userIds.AddRange(request.UserIds);
        }

        if (request.RoleIds is { Count: > 0 })
        {
            foreach (var roleId in request.RoleIds)
            {
                var roleUserIds = getRoleUserIds(roleId);
                // A null result from the role lookup is skipped, so that role adds no users.
                if (roleUserIds is not null)
                {
                    userIds.AddRange(roleUserIds);
                }
            }
        }

        // For example, UserIds [5, 7], a role that gives [7, 9] and sender 5 produce [7, 9]. A
        // null User makes senderId null, so no id is removed.
        var senderId = request.User?.Id;
        return userIds
               .Distinct()
               .Where(x => x != senderId)
               .ToList();
    }
}
