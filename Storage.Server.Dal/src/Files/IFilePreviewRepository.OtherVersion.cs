/*
 * Links preview files to entities. It adds one link, reads links by file ids or by entity ids of
 * one EntityTypes, and deletes by entity ids. The entity read requires an ISessionContext, while
 * Delete takes an optional one.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IFilePreviewRepository
{
    void Add(PreviewFileLink item);
    IEnumerable<PreviewFileLink> GetByFileId(List<long> fileIds);
    IEnumerable<PreviewFileLink> GetByEntityId(List<long> entityIds, EntityTypes entityType, ISessionContext session);
    void Delete(List<long> entityIds, EntityTypes entityType, ISessionContext session = null);
}
