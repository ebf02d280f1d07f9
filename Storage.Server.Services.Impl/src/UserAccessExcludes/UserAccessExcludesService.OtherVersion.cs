/*
 * Stores and clears per-user exclusions of documents or directories, and reports whether a single
 * entity is excluded. Save and Remove reject a missing user, the None type or an empty id list.
 * For directories, they then grow the id list with each listed directory's children from the
 * hierarchy repository before passing it to the exclusions repository, and only Save checks rights
 * first.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Services.Documents;
using Storage.Server.Contracts.Models;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using System.Linq;
using Bsa.Msa.Common.Helpers;
using Storage.Server.Dal.Files;
using Storage.Server.Services.UserAccessExcludes;

namespace Storage.Server.Services.Impl.UserAccessExcludes;

public sealed class UserAccessExcludesService : IUserAccessExcludesService
{
	private readonly IUserAccessExcludesRepository _userAccessExcludesRepository;

	private readonly IDocumentService _documentService;

	private readonly IDirectoryService _directoryService;

	private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

	public UserAccessExcludesService(IUserAccessExcludesRepository userAccessExcludesRepository, IDocumentService documentService, IDirectoryService directoryService, IDirectoryHierarchyRepository directoryHierarchyRepository)
	{
		_userAccessExcludesRepository = userAccessExcludesRepository;
		_documentService = documentService;
		_directoryService = directoryService;
		_directoryHierarchyRepository = directoryHierarchyRepository;
	}

	/// <summary>
	/// The caller's entityIds list is extended in place, so after the call it holds the expanded
	/// set.
	/// </summary>
	public List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user)
	{
		ArgumentNullException.ThrowIfNull(user, "user");
		if (entityTypes == EntityTypes.None || !entityIds.FastAny())
		{
			throw new ApiException(ApiStatusCode.IncorrectEntity, "EntityType or EntityId is incorrect");
		}
		switch (entityTypes)
		{
		case EntityTypes.Document:
			// If the user has Aware rights to 2 of 3 ids, the counts 2 and 3 differ and the whole
			// save fails, so nothing is stored.
			if (_documentService.HasRightsToDocuments(user, AccessType.Aware, entityIds).Count != entityIds.Count)
			{
				throw new ApiException(ApiStatusCode.IncorrectEntity, $"user {user.Id} does not have access right to delete a document");
			}
			break;
		case EntityTypes.Directory:
			// Enumerates a copy because children are appended to entityIds inside the loop. Only
			// the originally listed directories are rights-checked.
			foreach (long item in entityIds.ToList())
			{
				if (_directoryService.CheckRightsToDirectory(item, user, AccessType.Aware).PatternId.HasValue)
				{
					throw new ApiException(ApiStatusCode.IncorrectEntity, $"User can not set a directory {item} as excluded");
				}
				List<long> children = _directoryHierarchyRepository.GetChildren(item);
				if (children.FastAny())
				{
					// Duplicates are not removed, so a listed directory that is also another
					// listed directory's child appears twice.
					entityIds.AddRange(children);
				}
			}
			break;
		}
		// Other entity types skip both the rights checks and the expansion.
		return _userAccessExcludesRepository.Save(entityIds, entityTypes, user);
	}

	public void Remove(List<long> entityIds, EntityTypes entityTypes, User user)
	{
		ArgumentNullException.ThrowIfNull(user, "user");
		if (entityTypes == EntityTypes.None || !entityIds.FastAny())
		{
			throw new ApiException(ApiStatusCode.IncorrectEntity, "EntityType or EntityIds is incorrect");
		}
		if (entityTypes == EntityTypes.Directory)
		{
			foreach (long item in entityIds.ToList())
			{
				List<long> children = _directoryHierarchyRepository.GetChildren(item);
				if (children.FastAny())
				{
					entityIds.AddRange(children);
				}
			}
		}
		_userAccessExcludesRepository.Remove(user.Id, entityTypes, entityIds);
	}

	public bool HasExcludes(long entityId, EntityTypes type, User user)
	{
		ArgumentNullException.ThrowIfNull(user, "user");
		// Any row returned for the one id means that entity is excluded for this user.
		return _userAccessExcludesRepository.Get(user.Id, type, new List<long> { entityId }).FastAny();
	}
}
