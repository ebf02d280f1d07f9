/*
 * Declares saving and removing excludes for a list of ids of one EntityTypes kind, and checking
 * one entity; Save returns a list of ids.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserAccessExcludes
{
    public interface IUserAccessExcludesService
    {
        List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user);
        void Remove(List<long> entityIds, EntityTypes entityTypes, User user);
        bool HasExcludes(long entityId, EntityTypes type, User user);
    }
}
