/*
 * Nested helpers of DocumentService that supply the selectors, filters and captured state its
 * document queries use. CachedLambdas is a single shared instance of stateless selectors and
 * predicates. Each closure class keeps public fields that its methods read without null checks, so
 * they must be filled before those methods run. SearchClosure turns the request and the computed
 * search settings into a GetDocument query, and it also resolves special directories and directory
 * read rights. HistoryItemClosure maps document versions to editor history entries using a
 * preloaded user dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
	/// <summary>
	/// Has no state, so the single Instance can be shared by every caller.
	/// </summary>
	private sealed class CachedLambdas
	{
		public static readonly CachedLambdas Instance = new CachedLambdas();

		/// <summary>
		/// True for User and Contractor roles and false for every other role type.
		/// </summary>
		internal bool IsUserOrContractorRole(Role x)
		{
			if (x.Type != RoleType.User)
			{
				return x.Type == RoleType.Contractor;
			}
			return true;
		}

		internal long GetDirectoryId(DocumentDirectory directory)
		{
			return directory.Id;
		}

		internal long GetDocumentId(DocumentInfo x)
		{
			return x.Id;
		}

		internal long GetGroupedDocumentId(DocumentInfo x)
		{
			return x.Id;
		}

		internal long GetGroupKey(IGrouping<long, DocumentInfo> x)
		{
			return x.Key;
		}

		internal DocumentInfo GetFirstOfGroup(IGrouping<long, DocumentInfo> x)
		{
			return x.First();
		}

		internal long GetDocumentDirectoryId(DocumentInfo x)
		{
			return x.DirectoryId;
		}

		internal long GetDistinctDocumentId(DocumentInfo x)
		{
			return x.Id;
		}

		/// <summary>
		/// Keeps every entry whose right is not Full, for example Read.
		/// </summary>
		internal bool IsNotFullAccess(KeyValuePair<long, AccessRight> x)
		{
			return x.Value.Type != AccessType.Full;
		}

		internal long GetAccessKey(KeyValuePair<long, AccessRight> x)
		{
			return x.Key;
		}

		internal AccessRight GetAccessValue(KeyValuePair<long, AccessRight> x)
		{
			return x.Value;
		}

		internal AccessType GetAccessType(AccessRight x)
		{
			return x.Type;
		}

		internal long GetRightsDocumentId(DocumentInfo x)
		{
			return x.Id;
		}

		internal bool IsNotLabelDocument(DocumentInfo x)
		{
			return x.Type.IsNotLabel();
		}

		internal long GetFilteredDocumentId(DocumentInfo x)
		{
			return x.Id;
		}
	}

	/// <summary>
	/// A document passes when its Id is in hasRightIds or when it is a label, so labels skip the
	/// rights check. Contains scans the list on each call.
	/// </summary>
	private sealed class RightsFilterClosure
	{
		public List<long> hasRightIds;

		internal bool HasRightOrIsLabel(DocumentInfo x)
		{
			if (!hasRightIds.Contains(x.Id))
			{
				return x.Type.IsLabel();
			}
			return true;
		}
	}

	/// <summary>
	/// With no initiator customer, no user counts as foreign. Otherwise any user whose CustomerId
	/// differs from it does.
	/// </summary>
	private sealed class CustomerFilterClosure
	{
		public int? initiatorCustomer;

		internal bool IsFromOtherCustomer(User u)
		{
			if (initiatorCustomer.HasValue)
			{
				return u.CustomerId != initiatorCustomer.Value;
			}
			return false;
		}
	}

	private sealed class HistoryItemClosure
	{
		public Dictionary<long, User> users;

		public long id;

		public DocumentService service;

		internal EditorDocumentHistoryItem CreateHistoryItem(DocumentVersion version)
		{
			// When the owner is not in the dictionary, value stays null and the name chain falls
			// through to the fixed fallback text.
			users.TryGetValue(version.OwnerId, out var value);
			// Number must have a value. Created gets its Kind set to Utc without converting the
			// time. Id is the owner id as invariant text only when it is positive, and an empty
			// string otherwise. Owner -1 takes the anonym.user setting. Any other owner uses the
			// contact's full name, then Name, then Login.
			return new EditorDocumentHistoryItem
			{
				Version = version.Number.Value,
				VersionId = version.FileId,
				Key = GetEditorVersionKey(id, version.FileId),
				Created = DateTime.SpecifyKind(version.Date, DateTimeKind.Utc),
				User = new EditorDocumentHistoryUser
				{
					Id = ((version.OwnerId > 0) ? version.OwnerId.ToString(CultureInfo.InvariantCulture) : string.Empty),
					Name = ((version.OwnerId != -1) ? (value?.Contact?.GetFullName() ?? value?.Name ?? value?.Login ?? "Удалённый пользователь") : service._messageSettingsService.GetDefault("anonym.user", "Аноним"))
				}
			};
		}
	}

	private sealed class SearchClosure
	{
		public DocumentRequest request;

		public DocumentService service;

		public long[] readableSpecialDirectoryIds;

		public AdminSearchScope adminScope;

		public DocumentSearchScope scope;

		public long[] excludedRootIds;

		public DocumentNameMask nameMask;

		public SearchDateRange createdRange;

		public SearchDateRange modifiedRange;

		public List<long> ownerIds;

		public List<long> contentDocumentIds;

		/// <summary>
		/// Super admins asking for system module directories get every directory of that type.
		/// Everyone else gets at most their organization's directory, and an empty sequence when
		/// there is none.
		/// </summary>
		internal IEnumerable<DocumentDirectory> GetSpecialDirectories(DirectoryType type)
		{
			if (request.User.IsSuperAdmin() && type == DirectoryType.SYSTEM_MODULE_DIRECTORY)
			{
				return service._documentDirectoryRepository.Get(type);
			}
			return from directory in new DocumentDirectory[1]
			{
				service._documentDirectoryRepository.GetOrganizationDirectory(request.User.CustomerId, type)
			}
			where directory != null
			select directory;
		}

		/// <summary>
		/// Both checks must pass: the user has some right to the directory, and those rights
		/// include Read.
		/// </summary>
		internal bool CanReadDirectory(DocumentDirectory directory)
		{
			if (service._directoryService.HasRightsToDirectory(directory, request.User, AccessType.None))
			{
				return service._directoryService.GetRightsToDirectory(directory, request.User).HasRights(AccessType.Read);
			}
			return false;
		}

		/// <summary>
		/// RequireReadAccess is always on. Nullable lists become arrays or stay null, and id lists
		/// taken from the request are de-duplicated. ExceptMe excludes only the current user's own
		/// documents.
		/// </summary>
		internal GetDocument CreateGetDocument()
		{
			return new GetDocument
			{
				RequireReadAccess = true,
				ReadableSpecialDirectoryIds = readableSpecialDirectoryIds,
				AdminScope = adminScope,
				DirectoryIds = scope.DirectoryIds?.ToArray(),
				ComputedScopeTypes = scope.ComputedScopeTypes,
				User = request.User,
				SortField = request.SortField,
				SortOrder = request.SortOrder,
				IncludeHidden = request.IncludeHidden,
				ExcludedDirectoryTypes = request.ExcludedDirectoryTypes,
				ExcludedDirectoryRootIds = excludedRootIds,
				FileTypes = request.FileTypes,
				NamePattern = nameMask.Pattern,
				CreatedFrom = createdRange.From,
				CreatedTo = createdRange.To,
				ModifiedFrom = modifiedRange.From,
				ModifiedTo = modifiedRange.To,
				DocumentOwnerIds = ownerIds?.ToArray(),
				ExcludedDocumentOwnerIds = ((request.Owner == SearchOwnerFilter.ExceptMe) ? new long[1] { request.User.Id } : null),
				AccessGivenToUserIds = request.AccessGivenToUserIds?.Distinct().ToArray(),
				AccessGrantedByUserIds = request.AccessGrantedByUserIds?.Distinct().ToArray(),
				Ids = contentDocumentIds?.ToArray(),
				CategoryIds = request.CategoryIds?.Distinct().ToArray()
			};
		}
	}

	/// <summary>
	/// The set grows across calls, so only the first document seen with a given Id passes. For Ids
	/// 5, 7, 5 the results are true, true, false, and null gives false.
	/// </summary>
	private sealed class ExternalDocumentFilterClosure
	{
		public HashSet<long> processedExternalDocumentIds;

		internal bool IsNewExternalDocument(DocumentInfo x)
		{
			if (x != null)
			{
				return processedExternalDocumentIds.Add(x.Id);
			}
			return false;
		}
	}
}
