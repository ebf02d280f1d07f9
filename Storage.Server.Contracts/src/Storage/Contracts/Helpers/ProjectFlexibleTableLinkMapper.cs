/*
 * Builds ProjectFlexibleTableLink entities from add and save requests, taking the owner id from
 * the caller rather than the request.
 */
using Storage.Server.Contracts.Projects;

namespace Storage.Contracts.Helpers;

public static class ProjectFlexibleTableLinkMapper
{
  /// <summary>
  /// Id is forced to 0 for a new link; a null request throws ArgumentNullException.
  /// </summary>
  public static ProjectFlexibleTableLink Map(this AddProjectFlexibleTableLinkRequest request, long ownerId)
  {
    ArgumentNullException.ThrowIfNull( request );
    return new ProjectFlexibleTableLink
    {
      Id = 0,
      ProjectId = request.ProjectId,
      TableId = request.TableId,
      AccessType = request.AccessType,
      OwnerId = ownerId,
      Order = request.Order
    };
  }
  
  /// <summary>
  /// Uses the request's Id, or 0 when it is null; project, table, access type and order are copied
  /// as given.
  /// </summary>
  public static ProjectFlexibleTableLink Map(this SaveProjectFlexibleTableLinkRequest request, long ownerId)
  {
    ArgumentNullException.ThrowIfNull( request );
    return new ProjectFlexibleTableLink
    {
      Id = request.Id ?? 0,
      ProjectId = request.ProjectId,
      TableId = request.TableId,
      AccessType = request.AccessType,
      OwnerId = ownerId,
      Order = request.Order
    };
  }
}
