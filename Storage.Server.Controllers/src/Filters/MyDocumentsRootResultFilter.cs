using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Contracts.Files;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Marks action that removes current user's synthetic My Documents root from response payload.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class FilterMyDocumentsRootAttribute : Attribute
{
}

/// <summary>
/// Result filter that removes current user's synthetic "my documents" root directory from root-level results.
/// </summary>
public sealed class MyDocumentsRootResultFilter : IAsyncResultFilter
{
    private readonly IUserRepository _userRepository;
    private readonly IUserPermissionService _userPermissionService;

    /// <summary>
    /// Creates an instance of the result filter that deletes the current user's "my documents" root.
    /// </summary>
    /// <param name="userRepository">User warehouse.</param>
    /// <param name="userPermissionService">User rights service.</param>
    public MyDocumentsRootResultFilter(IUserRepository userRepository, IUserPermissionService userPermissionService)
    {
        _userRepository = userRepository;
        _userPermissionService = userPermissionService;
    }

    /// <summary>
    /// Performs root cleanup only for requests without <c>id</c> and <c>uid</c>.
    /// </summary>
    /// <param name="context">Result execution context.</param>
    /// <param name="next">Pipeline continuation delegate.</param>
    /// <returns>Pipeline completion task.</returns>
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // The attribute only marks the action. The filter itself must be registered for every
        // request.
        var attributes = PermissionFilterUserHelper.GetAttributes<FilterMyDocumentsRootAttribute>(context);
        // Only the root listing is touched, and only when the payload is exactly a
        // List<DocumentDirectoryDataModel>. Any other result type passes through unchanged.
        if (attributes.Count > 0 && IsRootRequest(context) &&
            context.Result is ObjectResult { Value: List<DocumentDirectoryDataModel> directories })
        {
            var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);
            // The permission lookup asks about this single user and checks whether the user is
            // among the returned ids. An unresolved user keeps the full list.
            if (currentUser != null &&
                _userPermissionService.GetUserIdsWithPermission([currentUser.Id], "disk.my_documents.disable")
                    .Contains(currentUser.Id))
            {
                // The list is changed in place before next() so the serializer sees the filtered
                // result. Only the user's own MY_DOCUMENT root is removed, and other owners' roots
                // stay.
                directories.RemoveAll(x =>
                    x.Type == DirectoryType.MyDocument &&
                    x.OwnerId == currentUser.Id);
            }
        }

        await next().ConfigureAwait(false);
    }

    private static bool IsRootRequest(ResultExecutingContext context)
    {
        // A missing, empty or whitespace id or uid counts as absent.
        var directoryUid = (string?)context.HttpContext.Request.Query["id"];
        var ownerUid = (string?)context.HttpContext.Request.Query["uid"];
        return string.IsNullOrWhiteSpace(directoryUid) && string.IsNullOrWhiteSpace(ownerUid);
    }
}
