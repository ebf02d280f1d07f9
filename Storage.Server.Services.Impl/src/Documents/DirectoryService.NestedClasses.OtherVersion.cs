/*
 * Nested helper classes of DirectoryService, each holding state for a predicate or action that
 * DirectoryService uses. DocumentOwnerAssigner moves a document and all its file versions to the
 * owner held in ownerMove, and collects those versions in its versions list. DirectoryTypeFilter
 * and VirtualRootFilter test directories against a requested type flag and a set of ids.
 * ExternalLinkSettingsApplier checks the current user's roles and the directory's type against
 * external link rules. AllRoleFilter drops role rights that belong to the all-users role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    private sealed partial class DocumentOwnerAssigner
    {
        internal void AssignOwner(DocumentInfo x)
        {
            x.OwnerId = ownerMove.owner.Id;
            // Loads every file version of the document so each gets the same owner as the document
            // itself.
            List<FileEntity> childVersions = System.Linq.Enumerable.ToList(ownerMove.service._fileRepository.GetByDocument(x.Id));
            // The per-file delegate is created once and cached on ownerMove, so all documents in one
            // transfer reuse it.
            System.Action<FileEntity> setOwner = ownerMove.setFileOwner;
            if (setOwner == null)
            {
                System.Action<FileEntity> newSetOwner = y =>
                {
                    y.OwnerId = ownerMove.owner.Id;
                };
                setOwner = newSetOwner;
                ownerMove.setFileOwner = newSetOwner;
            }

            // Each version gets the new owner, then is appended to versions, which grows across
            // every document handled by this assigner.
            childVersions.ForEach(setOwner);
            versions.AddRange(childVersions);
        }
    }

    private sealed class DirectoryTypeFilter
    {
        public DocumentDirectoryRequest request;

        internal bool Matches(DocumentDirectory x)
        {
            DirectoryType? type = request.Type;
            if (type.HasValue)
            {
                type = request.Type;
                // A null or zero Type means no filter, so every directory passes; otherwise x.Type
                // must contain all requested flags, e.g. a request for A|B rejects a directory
                // typed only A.
                if (type.GetValueOrDefault() != default(DirectoryType))
                {
                    return x.Type.HasFlag(request.Type.Value);
                }
            }

            return true;
        }
    }

    private sealed class VirtualRootFilter
    {
        public System.Collections.Generic.HashSet<long> virtualRootIds;

        internal bool IsVirtualRoot(long x)
        {
            return virtualRootIds.Contains(x);
        }
    }

    private sealed class ExternalLinkSettingsApplier
    {
        public DirectoryService service;
        public User currentUser;

        public ExternalLinksSettings linkSettings;

        internal void Apply(DocumentDirectoryDataModel directory)
        {
            // Rules are matched on the root directory's type when GetRoot finds a root, and on the
            // directory's own type otherwise.
            DirectoryType type = service.GetRoot(directory.Id)?.Type ?? directory.Type;
            List<long> myRolesId = currentUser.Roles?.Select((Role x) => x.Id).ToList() ?? new List<long>(0);
            foreach (ExternalLinkRulesModel rule in linkSettings.Rules)
            {
                List<long> ruleRoles = rule.Roles?.Select((CatalogValue x) => x.Id).ToList() ?? new List<long>(0);
                List<ExternalLinkRuleDirectory> ruleDirectories = rule.ExternalLinkRuleDirectory ?? new List<ExternalLinkRuleDirectory>(0);
                // The join keeps role ids shared by the user and the rule; a rule whose Roles is
                // null or empty never matches anyone.
                if (!myRolesId.Join(ruleRoles, (long x) => x, (long y) => y, (long x, long y) => x)
                        .FastAny())
                {
                    continue;
                }

                // An empty directory list on a rule means any directory type; otherwise the mapped
                // type must be listed.
                if (ruleDirectories.FastAny() && !ruleDirectories.Contains(DirectoryService.MapDirectoryType(type)))
                {
                    continue;
                }

                DirectoryService.SetSettingsForChildren(directory, force: true);
            }
        }
    }

    private sealed class AllRoleFilter
    {
        public Role allRole;

        internal bool IsNotAllRole(AccessRight x)
        {
            if (x.Kind == AccessRightKind.Role)
            {
                long principalId = x.PrincipalId;
                long? id = allRole?.Id;
                // With allRole null the id is null, so the comparison is true and every role right
                // is kept; rights of other kinds are always kept.
                return principalId != id;
            }

            return true;
        }
    }
}
