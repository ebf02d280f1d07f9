/*
 * Contract for client application types and their versions. Every write and the two single-version
 * lookups take a user id. GetById and GetCurrentVersion4AppType return nullable results, and
 * GetAppTypeVersions may yield null entries.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IClientApplicationTypesManager {
    ClientApplicationType Add(ClientApplicationType type, long userId);
    IEnumerable<ClientApplicationType> GetTypes();
    ClientApplicationType Update(ClientApplicationType type, long userId);
    void Remove(ClientApplicationType type, long userId);
    ClientApplicationType? GetById(long appTypeId);
    IEnumerable<ClientApplicationTypeVersion?> GetAppTypeVersions(long appTypeId);
    ClientApplicationTypeVersion? GetCurrentVersion4AppType(long appTypeId, long userId);
    ClientApplicationTypeVersion GetVersionById(long versionId, long userId);
}
