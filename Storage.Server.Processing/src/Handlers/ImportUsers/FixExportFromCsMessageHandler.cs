/*
 * Repairs duplicate directory records that the repository reports as doubles. It groups them by
 * parent id plus name with " Old" removed and picks, per group, a destination owned by the
 * parent's owner and a source. If the source is already named as the destination plus " Old", its
 * child folders are moved or merged into the destination. Otherwise its documents are copied into
 * the destination with Replace, and the source gets the " Old" suffix and an empty hash. A later
 * run then takes the merge branch for that pair. Owners are loaded once into a dictionary keyed by
 * id before the loop.
 */
using System.Diagnostics.CodeAnalysis;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Common;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.ImportUsers;

[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public sealed class FixExportFromCsMessageHandler : IMessageHandler<FixExportFromCsMessage>
{
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IUserService _userService;
    private readonly IDirectoryService _directoryService;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly IDocumentService _documentService;
    private readonly ILogger _logger;

    public FixExportFromCsMessageHandler(
        IDocumentDirectoryRepository documentDirectoryRepository,
        IUserService userService,
        IDirectoryService directoryService,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        ILoggerFactory loggerFactory,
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
        var doubleKeys = _documentDirectoryRepository.GetDoubles();
        var documents = _documentDirectoryRepository.GetByIds(doubleKeys);
        // Example: ParentId 7 with names "Docs" and "Docs Old" both give the key "7_Docs", so the
        // renamed and live copies land in one group. Replace strips every " Old" occurrence, not
        // only a trailing one.
        var descents = documents.GroupBy(x => $"{x.ParentId}_{x.Name.Replace(" Old", "")}");
        // Every duplicate must have an OwnerId here; a null one makes .Value throw
        // InvalidOperationException before any group is handled.
        var userIds = documents.Select(x => x.OwnerId!.Value).Distinct().ToList();
        var users = _userService.GetByIds(userIds, false).ToDictionary(x => x.Id);
        foreach (var descent in descents)
        {
            var first = descent.FirstOrDefault();
            if (first is null)
            {
                continue;
            }

            if (first.ParentId == null)
            {
                continue;
            }

            // One repository lookup per group; groups without a parent record are left untouched.
            var parent = _documentDirectoryRepository
                .GetByIds([first.ParentId.Value])
                .FirstOrDefault();
            if (parent is null)
            {
                continue;
            }

            // The destination must share the parent's owner and not be an " Old" copy. A hash
            // without '-' is preferred; the fallback drops that hash test.
            var dest = descent.FirstOrDefault(x => x.OwnerId == parent.OwnerId && !x.Hash.Contains("-") && !x.Name.Contains(" Old"));
            if (dest is null)
            {
                dest = descent.FirstOrDefault(x => x.OwnerId == parent.OwnerId && !x.Name.Contains(" Old"));
            }

            // The source is preferably a differently owned " Old" copy; failing that, any other
            // group member than the destination is taken.
            var source = descent.FirstOrDefault(x => x.OwnerId != parent.OwnerId && x.Name.Contains(" Old"));
            if (source is null && dest is not null)
            {
                source = descent.FirstOrDefault(x => x.Id != dest.Id);
            }

            if (dest is null || source is null)
            {
                continue;
            }

            // The source was renamed on an earlier pass, so only its child folders still need to
            // move.
            if (dest.Name + " Old" == source.Name)
            {
                var getDir = new GetDocumentDirectory
                {
                    OnlyChildren = true,
                    Ids = [source.Id]
                };
                foreach (var child in _documentDirectoryRepository.GetDirectories(getDir))
                {
                    // On a name clash the child is copied in with Inclusion rules rather than
                    // moved, and the source keeps its original child.
                    if (_documentDirectoryRepository.GetExists(dest.Id, child.Name, null) is not null)
                    {
                        _directoryService.CopyDirWithoutCheckRights([child.Id], dest.Id, dest.OwnerId!.Value, CopyRules.Inclusion, null);
                        _logger.LogWarning("Fix export Already exists in directory dest:{DestId};source:{SourceId};Name {ChildName}", dest.Id, source.Id, child.Name);
                        continue;
                    }

                    if (child.ParentId != dest.ParentId)
                    {
                        // After the move, every record that GetChildren returns for the child
                        // takes the destination's owner and author and is saved in one batch.
                        _directoryService.ChangeParent(child, dest.Id);
                        var children = _directoryHierarchyRepository.GetChildren(child.Id);
                        var directories = _documentDirectoryRepository.GetByIds(children);
                        foreach (var directory in directories)
                        {
                            directory.OwnerId = dest.OwnerId;
                            directory.AuthorId = dest.AuthorId;
                        }

                        SaveDir(directories);
                    }
                }

                continue;
            }

            // Copy
            _logger.LogWarning("Copy documents from {DestId} to {SourceId}", dest.Id, source.Id);
            _documentService.CopyDocuments(source, dest.Id, CopyRules.Replace);
            // With DeleteSourceFolder set, an owned source is not renamed, and a missing owner in
            // the dictionary throws KeyNotFoundException.
            if (message.DeleteSourceFolder)
            {
                if (source.OwnerId.HasValue)
                {
                    _ = users[source.OwnerId.Value];
                    continue;
                }
            }

            // The suffix keeps the source in the same group key next run, where the name test
            // above then selects the merge branch.
            source.Name = source.Name + " Old";
            source.Hash = string.Empty;
            var directories1 = new List<DocumentDirectory>
            {
                source
            };
            SaveDir(directories1);
            _logger.LogWarning("Renamed folder {SourceId} {SourceName}", source.Id, source.Name);
        }
    }

    /// <summary>
    /// Saves through the repository and returns the saved records; building the joined id list is
    /// skipped unless Information logging is enabled.
    /// </summary>
    private List<DocumentDirectory> SaveDir(List<DocumentDirectory> documentDirectories)
    {
        var saved = _documentDirectoryRepository.Save(documentDirectories);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Save directory ids:{Join}", string.Join(",", saved.Select(x => x.Id)));
        }

        return saved;
    }
}
