/*
 * Declares data access for saved project filters: lookup by id within a customer, listing
 * available filters, counting by owner, checking name uniqueness while excluding one id, and
 * insert, update and delete.
 */
namespace Storage.Server.Dal.Projects;

using System.Collections.Generic;

using Storage.Server.Dal.Projects.Entities;

public interface IProjectSavedFilterRepository
{
    ProjectSavedFilterEntity? Get( long id, int customerId );
    
    List<ProjectSavedFilterEntity> GetAvailable( int customerId, long ownerId, long? projectId );
    int CountByOwner( long ownerId );
    bool ExistsByName( long ownerId, string name, long excludeId );
    
    long Insert( ProjectSavedFilterEntity item );
    void Update( ProjectSavedFilterEntity item );
    void Delete( long id );
}
