/*
 * Reconciles pairs of folders that share a parent and a name once a trailing " Old" is removed.
 * Handle loads the folders whose ids come from GetDoubles, groups them by parent id plus that
 * name, and picks a destination owned by the parent folder's owner and a source owned by someone
 * else. On the first pass over a pair, the source's documents are copied into the destination, and
 * then the source is renamed with " Old" and its hash is cleared. On a later pass, the renamed
 * source matches the first branch, and its child folders are copied or moved into the destination.
 * SaveDir persists each batch of edited folders and logs their ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.ImportUsers;
public sealed class FixExportFromCsMessageHandler : IMessageHandler<FixExportFromCsMessage>
{
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IUserService _userService;
    private readonly IDirectoryService _directoryService;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly IDocumentService _documentService;
    private readonly ILogger _logger;

    public FixExportFromCsMessageHandler(IDocumentDirectoryRepository documentDirectoryRepository,
        IUserService userService, IDirectoryService directoryService,
        IDirectoryHierarchyRepository directoryHierarchyRepository, ILoggerFactory loggerFactory,
        IDocumentService documentService)
    {
        _documentDirectoryRepository = documentDirectoryRepository;
        _userService = userService;
        _directoryService = directoryService;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _documentService = documentService;
        _logger = loggerFactory.CreateLogger<FixExportFromCsMessageHandler>();
    }

    public void Handle(FixExportFromCsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The same folder rows are used both for grouping and for the owner lookup below.
        var ids = _documentDirectoryRepository.GetDoubles();
        var dest = _documentDirectoryRepository.Get(ids);
        // The key joins the parent id and the name without " Old", so "Docs" and "Docs Old" under
        // parent 7 both fall under "7_Docs".
        var grouped = dest.GroupBy(x => $"{x.ParentId}_{x.Name.Replace(" Old", "")}");
        // Nullable.Value throws if any loaded folder has no owner, so every folder returned here
        // is expected to have one.
        var userIds = dest.Select(x => x.OwnerId!.Value).Distinct().ToList();
        var users = _userService.GetByIds(userIds, false).ToDictionary(x => x.Id);
        foreach (var folders in grouped)
        {
            var emptyFolder = folders.FirstOrDefault();
            if (emptyFolder == null)
            {
                continue;
            }

            // Root folders have no parent whose owner could decide which folder is the
            // destination, so they are skipped.
            if (emptyFolder.ParentId == null)
            {
                continue;
            }

            var parent = _documentDirectoryRepository.Get(new List<long>
            {
                emptyFolder.ParentId.Value,
            }).FirstOrDefault();
            if (parent == null)
            {
                continue;
            }

            // The preferred destination belongs to the parent's owner, has no "-" in its hash and
            // has no " Old" in its name; the fallback below drops the hash test.
            var pDest = folders.FirstOrDefault(x => x.OwnerId == parent.OwnerId
                                                    && !x.Hash.Contains("-") && !x.Name.Contains(" Old"));
            if (pDest == null)
            {
                pDest = folders.FirstOrDefault(x => x.OwnerId == parent.OwnerId
                                                    && !x.Name.Contains(" Old"));
            }

            // The preferred source is an " Old" folder with a different owner. Otherwise any other
            // folder in the group is used, so a group of one is skipped below.
            var source = folders.FirstOrDefault(x => x.OwnerId != parent.OwnerId
                                                     && x.Name.Contains(" Old"));
            if (source == null && pDest is not null)
            {
                source = folders.FirstOrDefault(x => x.Id != pDest.Id);
            }

            if (pDest == null || source == null)
            {
                continue;
            }

            // This branch is reached once the else branch below has renamed the source. For
            // example, a destination "Docs" and a source "Docs Old" take this branch, while "Docs"
            // and "docs" take the copy path.
            if (pDest.Name + " Old" == source.Name)
            {
                var by = new GetDocumentDirectory
                {
                    OnlyChildren = true,
                    Ids = new[]
                    {
                        source.Id
                    }
                };

                var toRef = _documentDirectoryRepository.Get(by);
                foreach (var child in toRef)
                {
                    // A name clash in the destination is handled by a copy that keeps both
                    // entries, and the original child stays in the source.
                    if (_documentDirectoryRepository.GetExists(pDest.Id, child.Name) != null)
                    {
                        _directoryService.CopyDirWithoutCheckRights(
                            new List<long>
                            {
                                child.Id
                            }, pDest.Id, pDest.OwnerId!.Value, CopyRules.UniqueKeepBoth);
                        _logger.LogWarning("Fix export Already exists in directory dest:{DestId};source:{SourceId};Name {ChildName}",
                            pDest.Id, source.Id, child.Name);
                        continue;
                    }

                    if (child.ParentId != pDest.ParentId)
                    {
                        // The move puts the child under the destination, and every folder listed
                        // by the hierarchy repository below it takes the destination's owner and
                        // author.
                        _directoryService.ChangeParent(child, pDest.Id);
                        var toChange = _directoryHierarchyRepository.GetChildren(child.Id);
                        var affected3 = _documentDirectoryRepository.Get(toChange);
                        foreach (var t in affected3)
                        {
                            t.OwnerId = pDest.OwnerId;
                            t.AuthorId = pDest.AuthorId;
                        }

                        SaveDir(affected3);
                        continue;
                    }
                }
            }
            else
            {
                _logger.LogWarning("Copy documents from {DestId} to {SourceId}", pDest.Id, source.Id);
                _documentService.CopyDocuments(source, pDest.Id, CopyRules.Replace);
                // With DeleteSourceFolder set and a source owner present, the source keeps its
                // name and hash, so the group does not reach the child-moving branch on a later
                // pass.
                if (message.DeleteSourceFolder && source.OwnerId != null)
                {
                    _ = users[source.OwnerId.Value];
                    continue;
                }

                // Adding " Old" leaves the grouping key unchanged, so a later run regroups the
                // same pair and takes the name-match branch.
                source.Name += " Old";
                source.Hash = string.Empty;
                var toChange = new List<DocumentDirectory>
                {
                    source
                };
                SaveDir(toChange);
                _logger.LogWarning("Renamed folder {SourceId} {SourceName}", source.Id, source.Name);
            }
        }
    }

    /// <summary>
    /// Saves the folders, logs the saved ids only when Information is enabled so the id string is
    /// not built otherwise, and returns the repository's result.
    /// </summary>
    private List<DocumentDirectory> SaveDir(List<DocumentDirectory> documentDirectories)
    {
        var dirs = _documentDirectoryRepository.Save(documentDirectories);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Save directory ids:{Join}", string.Join(",", dirs.Select(x=>x.Id)));
        }

        return dirs;
    }
}
