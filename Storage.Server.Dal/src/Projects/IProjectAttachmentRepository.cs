/*
 * Declares storage operations for project attachments: reads by project, by id or by linked
 * entities, saving, a preview-field update, and deletion by id, by project or by entity.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectAttachmentRepository
{
    List<ProjectAttachment> GetByProjectId(long id);

    ProjectAttachment Save(ProjectAttachment item);

    void UpdatePreviewField(long id, long previewFieldId);

    List<ProjectAttachment> GetByEntity(List<long> entityId, EntityTypes entityType);

    ProjectAttachment GetById(long id);

    void Delete(long id);

    void DeleteByProjectId(long id);

    void Delete(long entityId, EntityTypes entityType);
}
