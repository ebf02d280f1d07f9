/*
 * Decides from a user's roles whether a role is removable. Moderator never is. Admin holders may
 * remove any other role, but Admin itself only when isSelf is false. AdminToPlace holders may
 * remove anything except Admin, and AdminToPlace only when isSelf is false. Anyone else gets
 * false.
 */
using System;
using System.Linq;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Common;

public static class RoleRemovableHelper
{
  public static bool IsRemovable(this User user, Role role, bool isSelf)
  {
    ArgumentNullException.ThrowIfNull(role);
    ArgumentNullException.ThrowIfNull(user);

    if (role.Type == RoleType.Moderator)
    {
      return false;
    }

    var toPlace = user.Roles.Any(x => x.Type == RoleType.AdminToPlace);

    var admin = user.Roles.Any(x => x.Type == RoleType.Admin);

    if (admin && role.Type == RoleType.Admin)
    {
      return !isSelf;
    }

    if (admin)
    {
      return true;
    }

    if (toPlace && role.Type == RoleType.AdminToPlace)
    {
      return !isSelf;
    }

    if (toPlace && role.Type != RoleType.Admin)
    {
      return true;
    }

    return false;
  }
}
