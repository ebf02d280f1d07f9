/*
 * Deletes the stored files of removed document versions in a single fileService.Delete call. This
 * covers each version's file and changes file, plus preview files linked to the deleted file ids.
 * A failure is logged rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Documents;

internal static class DocumentVersionFiles
{
    public static void Delete(IFileService fileService, ILogger logger, long documentId, ICollection<DocumentVersion> deleted, IEnumerable<PreviewFileLink> previewLinks)
    {
        // These ids choose which preview links apply, and they are the only ids listed in the
        // error log; changes and preview file ids are not logged.
        var deletedIds = deleted.Select(x => x.FileId).ToHashSet();
        // For a version with FileId 10, no changes file, and a preview link from 10 to 11, the
        // list is [10, 11].
        var ids = deleted
            .SelectMany(x => new long?[] { x.FileId, x.ChangesFileId })
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Concat(previewLinks
                .Where(x => deletedIds.Contains(x.FileId))
                .Select(x => x.PreviewFileId))
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            fileService.Delete(ids, true, null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось удалить файлы версий. DocumentId={DocumentId}; FileIds={FileIds}",
                documentId, string.Join(",", deletedIds));
        }
    }
}
