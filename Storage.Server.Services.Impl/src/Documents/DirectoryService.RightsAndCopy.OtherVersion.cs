/*
 * Looks up directories through a cache in front of the repository, decides whether a user may act
 * on a directory, and starts copy, duplicate and archive jobs. Most rights decisions funnel into
 * the HasRightsToDirectory overload that takes a DocumentDirectory, which tries owner, root, admin
 * and archive-root shortcuts before asking the access-rights service; the id-based and throwing
 * variants load the directory through GetLocalDir first. Copy, duplicate and archive calls check
 * rights, save an in-progress UserTask, publish a message carrying that task on the single
 * RabbitMQ bus, and return the task id without doing the work here.
 */
using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents
{
	public sealed partial class DirectoryService : IDirectoryService
	{
		/// <summary>
		/// Serves each distinct id from the directory cache and fetches all misses in one
		/// repository call, caching what it maps. The result is keyed by model Id, so ids that are
		/// not found are simply absent. Example: ids [5, 5, 9] with 5 cached gives one repository
		/// call for [9].
		/// </summary>
		public Dictionary<long, DocumentDirectoryDataModel> GetDirectories(List<long> ids)
		{
			ArgumentNullException.ThrowIfNull(ids, "ids");
			Dictionary<long, DocumentDirectoryDataModel> val = new Dictionary<long, DocumentDirectoryDataModel>(ids.Count);
			List<long> list = new List<long>(ids.Count);
			// Duplicates are removed so each id is looked up once; the capacities above still use
			// the original count.
			ids = ids.Distinct().ToList();
			foreach (long id in ids)
			{
				string key = id.ToString(CultureInfo.InvariantCulture);
				DocumentDirectoryDataModel val2 = _cacheDirectory[key];
				if (val2 != null)
				{
					val[val2.Id] = val2;
					continue;
				}
				list.Add(id);
			}
			if (list.FastAny())
			{
				List<DocumentDirectory> list2 = _documentDirectoryRepository.Get(list);
				foreach (DocumentDirectory item in list2)
				{
					string key2 = item.Id.ToString(CultureInfo.InvariantCulture);
					// Entries that map to null are neither returned nor cached.
					DocumentDirectoryDataModel val3 = item?.Map(null);
					if (val3 != null)
					{
						val[val3.Id] = val3;
						_cacheDirectory.SetValue(key2, val3, 6);
					}
				}
			}
			return val;
		}

		/// <summary>
		/// The five per-user root types come from GetRootDirectories, and Root comes from the
		/// per-customer common roots. Any other type, or a lookup that misses, falls through to a
		/// non-recursive repository query whose first match is returned, or null when there is
		/// none.
		/// </summary>
		public DocumentDirectoryDataModel GetDirectory(DirectoryType type, User user)
		{
			ArgumentNullException.ThrowIfNull(user, "user");
			switch (type)
			{
			case DirectoryType.Trash:
			case DirectoryType.MyDocuments:
			case DirectoryType.SharedWithMe:
			case DirectoryType.Favorites:
			case DirectoryType.Mail:
			{
				if (!GetRootDirectories(user, asNoTracking: false).TryGetValue(type, out var value))
				{
					// Breaking out of the switch leads to the repository query rather than
					// returning null.
					break;
				}
				return value.Map(user);
			}
			case DirectoryType.Root:
				InitRoots();
				if (_commonRoots.ContainsKey(user.CustomerId))
				{
					return _commonRoots[user.CustomerId].Map(user);
				}
				break;
			}
			GetDocumentDirectory val = new GetDocumentDirectory
			{
				Type = type,
				User = user
			};
			val.IsRecursive = false;
			return _documentDirectoryRepository.Get(val).Select((DocumentDirectory x) => x.Map(user)).FirstOrDefault();
		}

		/// <summary>
		/// Throwing form of the rights check for a directory that is already loaded; the parent is
		/// passed through for the parent-type admin shortcut.
		/// </summary>
		public void CheckRightsToDirectory(DocumentDirectory directory, User user, AccessType accessType, DocumentDirectory parentDirectory = null)
		{
			ArgumentNullException.ThrowIfNull(user, "user");
			ArgumentNullException.ThrowIfNull(directory, "directory");
			if (!HasRightsToDirectory(directory, user, accessType, parentDirectory))
			{
				throw new ApiException(ApiStatusCode.NotAccessed, $"User {user.Id} does not have access rights to directory {directory.Id}");
			}
		}

		/// <summary>
		/// No parent is passed, so the shortcut that depends on the parent's type cannot apply
		/// here.
		/// </summary>
		public bool HasRightsToDirectory(long directoryId, User user, AccessType type)
		{
			if (user == null)
			{
				return false;
			}
			DocumentDirectory directory = GetLocalDir(directoryId);
			return HasRightsToDirectory(directory, user, type);
		}

		/// <summary>
		/// Returns the ids the user may access. An empty input or a null user yields an empty list
		/// without touching the repository, and the query asks only for ids.
		/// </summary>
		public List<long> HasRightsToDirectories(List<long> directoryIds, User user, AccessType type)
		{
			if (!directoryIds.FastAny() || user == null)
			{
				return new List<long>(0);
			}
			GetDocumentDirectory request = new GetDocumentDirectory
			{
				Ids = directoryIds.Distinct().ToArray(),
				OnlyIds = true
			};
			List<DocumentDirectory> source = _documentDirectoryRepository.Get(request);
			return this.HasRightsToDirectory(source, user, type).Select((DocumentDirectory x) => x.Id).ToList();
		}

		public HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds)
		{
			return GetAvailableDirectoryIds(directoryIds, new Dictionary<long, bool>());
		}

		/// <summary>
		/// Drops non-positive ids and duplicates, then resolves each id to its root. An id is
		/// available when it has a root that either is not MyDocuments or belongs to an owner
		/// marked available. Owners missing from the dictionary are checked in one call for the
		/// "disk.my_documents.disable" permission and recorded as available only when they lack it.
		/// Because the dictionary is filled in place, reusing it across calls avoids repeat
		/// lookups. Example: ids [3, -1, 3, 7], where 3's MyDocuments root is owned by a user
		/// holding the permission and 7's root is another type, gives {7}.
		/// </summary>
		public HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds, IDictionary<long, bool> myDocumentsOwnerAvailability)
		{
			ArgumentNullException.ThrowIfNull(myDocumentsOwnerAvailability, "myDocumentsOwnerAvailability");
			List<long> list = directoryIds?.Where((long x) => x > 0).Distinct()
				.ToList()
				?? new List<long>(0);
			if (list.Count == 0)
			{
				return new HashSet<long>();
			}
			Dictionary<long, DocumentDirectory> roots = _documentDirectoryRepository.GetRoots(list);
			List<long> list2 = (from x in (from x in roots.Values
				where x.Type == DirectoryType.MyDocuments && x.OwnerId.HasValue
				select x.OwnerId.Value).Distinct().ToList()
				where !myDocumentsOwnerAvailability.ContainsKey(x)
				select x).ToList();
			HashSet<long> hashSet = ((list2.Count == 0) ? new HashSet<long>() : _userPermissionService.GetUserIdsWithPermission(list2, "disk.my_documents.disable"));
			foreach (long item in list2)
			{
				myDocumentsOwnerAvailability[item] = !hashSet.Contains(item);
			}
			return list.Where(delegate(long id)
			{
				bool value;
				// A MyDocuments root with no owner counts as unavailable.
				return roots.TryGetValue(id, out var value2) && (value2.Type != DirectoryType.MyDocuments || (value2.OwnerId.HasValue && myDocumentsOwnerAvailability.TryGetValue(value2.OwnerId.Value, out value) && value));
			}).ToHashSet();
		}

		/// <summary>
		/// Takes every parentless MyDocuments directory and returns those that the availability
		/// filter rejects.
		/// </summary>
		public long[] GetUnavailableDirectoryRootIds()
		{
			long[] allRootIds = (from x in _documentDirectoryRepository.Get(DirectoryType.MyDocuments)
				where !x.ParentId.HasValue
				select x.Id).Distinct().ToArray();
			HashSet<long> availableRootIds = GetAvailableDirectoryIds(allRootIds);
			return allRootIds.Where((long x) => !availableRootIds.Contains(x)).ToArray();
		}

		/// <summary>
		/// Returns null when the user is null, the directory is missing or rights are lacking. The
		/// parent is loaded so that the rights check can consider the parent's type.
		/// </summary>
		public DocumentDirectory GetDirectoryHasRights(long directoryId, User user, AccessType type)
		{
			if (user == null)
			{
				return null;
			}
			DocumentDirectory localDir = GetLocalDir(directoryId);
			if (localDir == null)
			{
				return null;
			}
			DocumentDirectory parent = null;
			if (localDir.ParentId.HasValue)
			{
				parent = GetLocalDir(localDir.ParentId.Value);
			}
			return HasRightsToDirectory(localDir, user, type, parent) ? localDir : null;
		}

		/// <summary>
		/// A missing directory and a lack of rights both surface as NotAccessed, because
		/// GetDirectoryHasRights returns null in either case.
		/// </summary>
		public DocumentDirectory CheckRightsToDirectory(long directoryId, User user, AccessType accessType)
		{
			ArgumentNullException.ThrowIfNull(user, "user");
			DocumentDirectory directoryHasRights = GetDirectoryHasRights(directoryId, user, accessType);
			if (directoryHasRights == null)
			{
				throw new ApiException(ApiStatusCode.NotAccessed, $"User {user.Id} does not have access rights to directory {directoryId}");
			}
			return directoryHasRights;
		}

		/// <summary>
		/// Write access to the target and to every source, plus the lock-flag check, must pass
		/// before anything is queued; the first failure throws before a task is saved.
		/// </summary>
		public long CopyDirectory(List<long> ids, long toDirectoryId, User user, CopyRules conflictRule)
		{
			ArgumentNullException.ThrowIfNull(ids, "ids");
			CheckRightsToDirectory(toDirectoryId, user, AccessType.Write);
			foreach (long id in ids)
			{
				CheckRightsToDirectory(id, user, AccessType.Write);
				CheckRightsLockFlags(user, id);
			}
			return CopyDirWithoutCheckRights(ids, toDirectoryId, user.Id, conflictRule, user);
		}

		/// <summary>
		/// Copies a folder into its own parent with AddCopy. The checks run in order: write rights,
		/// existence, not a root (PatternId), parent set, parent found, parent type, write on the
		/// parent, then quota.
		/// </summary>
		public long DuplicateDirectory(long id, User user)
		{
			CheckRightsToDirectory(id, user, AccessType.Write);
			DocumentDirectory directory = GetLocalDir(id);
			if (directory == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Unable to find directory with id {id}");
			}
			if (directory.PatternId.HasValue)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Folder shouldn't be root directory");
			}
			if (!directory.ParentId.HasValue)
			{
				throw new ApiException(ApiStatusCode.InternalError, "Folder doesn't have parent");
			}
			DocumentDirectory localDir = GetLocalDir(directory.ParentId.Value);
			if (localDir == null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Unable to find parent");
			}
			switch (localDir.Type)
			{
			case DirectoryType.AllFiles:
			case DirectoryType.MyDocuments:
			{
				CheckRightsToDirectory(localDir.Id, user, AccessType.Write);
				UserMetricsSummary userMetricsSummary = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
				// The quota check is skipped when the quota size, the used memory or the directory
				// size is missing.
				if (userMetricsSummary?.Quota?.Size.HasValue == true && userMetricsSummary?.Metrics?.UsedMemory.HasValue == true && directory.Size.HasValue)
				{
					// Free bytes are divided by 1024, and the comparison treats Size as kilobytes,
					// as the message does. Example: a quota of 10,485,760 bytes with 9,437,184
					// used leaves 1024 KB, so a Size of 2000 throws with 976 KB needed.
					long num = (userMetricsSummary.Quota.Size.Value - userMetricsSummary.Metrics.UsedMemory.Value) / 1024;
					if (directory.Size.Value > num)
					{
						throw new ApiException(ApiStatusCode.BadRequest, $"Not enough quota space. Available: {num} KB, required: {directory.Size.Value} KB, needed: {directory.Size.Value - num} KB");
					}
				}
				return CopyDirWithoutCheckRights(new List<long> { id }, localDir.Id, user.Id, CopyRules.AddCopy, user);
			}
			default:
				throw new ApiException(ApiStatusCode.BadRequest, $"Cannot duplicate inside folder with type \"{localDir.Type}\"");
			}
		}

		public void SetHasShare(List<long> ids, bool hasShare)
		{
			_documentDirectoryRepository.UpdateShare(ids, hasShare);
		}

		/// <summary>
		/// Throws when the access-rights service returns any entry for the combined Download, Copy
		/// and Print flags.
		/// </summary>
		private void CheckRightsLockFlags(User user, long id)
		{
			if (_accessRightsService.GetRights(new List<long> { id }, user, EntityTypes.Directory, AccessType.Download | AccessType.Copy | AccessType.Print).FastAny())
			{
				throw new ApiException(ApiStatusCode.NotAccessed, $"User does not have access right to directory {id} Locked for download, copy or print");
			}
		}

		/// <summary>
		/// Performs no rights checks of its own and throws NotFound only when none of the ids
		/// exists. The message carries the ids as given, not just the directories that were found.
		/// </summary>
		public long CopyDirWithoutCheckRights(List<long> ids, long toDirectoryId, long userId, CopyRules conflictRule, User user = null)
		{
			List<DocumentDirectory> list = _documentDirectoryRepository.Get(ids);
			if (!list.FastAny())
			{
				throw new ApiException(ApiStatusCode.NotFound);
			}
			CheckCanCopyOrMove(list);
			UserTask userTask = new UserTask
			{
				Status = UserTaskStatus.InProgress,
				Type = UserTaskType.DirectoryCopy,
				UserId = userId
			};
			// The task is saved first so that its id can go into the message and back to the
			// caller.
			userTask = _taskRepository.Save(userTask);
			CopyDirectoryMessage data = new CopyDirectoryMessage
			{
				Items = ids,
				ToDirectoryId = toDirectoryId,
				Rule = conflictRule,
				Task = userTask,
				User = user
			};
			_singleRmqBus.Publish(data);
			return userTask.Id;
		}

		/// <summary>
		/// Any directory that has a PatternId rejects the whole batch.
		/// </summary>
		public void CheckCanCopyOrMove(List<DocumentDirectory> directories)
		{
			if (directories.Any((DocumentDirectory x) => x.PatternId.HasValue))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Can not copy root directories");
			}
		}

		/// <summary>
		/// When a link Uid is given, rights come from the link rather than from the user; otherwise
		/// a supplied user needs Archive rights and must pass the lock-flag check.
		/// </summary>
		public long ArchiveDirectory(ArchiveDirectoryRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");
			LinkItem linkItem = null;
			User user = request.User;
			if (!string.IsNullOrEmpty(request.Uid))
			{
				linkItem = _linkItemRepository.GetLink(request.Uid);
				if (linkItem == null || !HasRightToDirectory(linkItem, request.Id, AccessType.Archive))
				{
					throw new ApiException(ApiStatusCode.NotAccessed, "Does not have access right to directory");
				}
			}
			else if (user != null)
			{
				if (!HasRightsToDirectory(request.Id, user, AccessType.Archive))
				{
					throw new ApiException(ApiStatusCode.NotAccessed, "User does not have access right to directory");
				}
				CheckRightsLockFlags(user, request.Id);
			}
			// UserId falls back to the negated device id, then to -1; for example, device 42 with
			// no user gives -42.
			UserTask userTask = _taskRepository.Save(new UserTask
			{
				Status = UserTaskStatus.InProgress,
				Type = UserTaskType.DirectoryArchive,
				UserId = user?.Id ?? (-request.Device?.Id ?? (-1)),
				DeviceUid = request.Device?.DeviceUid
			});
			_singleRmqBus.Publish(new ArchiveDirectoryMessage
			{
				User = user,
				SubDirectoryIds = request.SubDirectoryIds,
				DocumentIds = request.DocumentIds,
				DirectoryId = request.Id,
				Task = userTask,
				AccessLink = linkItem,
				DestId = request.DestId
			});
			return userTask.Id;
		}

		/// <summary>
		/// Needs Read on the source and Write on the destination before queueing a task of type
		/// DirectoryUnzip.
		/// </summary>
		public long CreateArchiveDirectory(long id, User user, long destDirId, List<long> documentIds, List<long> subDirectoryIds)
		{
			ArgumentNullException.ThrowIfNull(user, "user");
			if (!HasRightsToDirectory(id, user, AccessType.Read))
			{
				throw new ApiException(ApiStatusCode.NotAccessed, $"User does not have access right to directory {id}");
			}
			if (!HasRightsToDirectory(destDirId, user, AccessType.Write))
			{
				throw new ApiException(ApiStatusCode.NotAccessed, $"User does not have access right to directory {destDirId}");
			}
			if (!HasRightsToDirectory(destDirId, user, AccessType.Write))
			{
				throw new ApiException(ApiStatusCode.NotAccessed, "User does not have access right to directory");
			}
			UserTask userTask = new UserTask
			{
				Status = UserTaskStatus.InProgress,
				Type = UserTaskType.DirectoryUnzip,
				UserId = user.Id
			};
			userTask = _taskRepository.Save(userTask);
			_singleRmqBus.Publish(new CreateArchiveDirectoryMessage
			{
				User = user,
				SubDirectoryIds = subDirectoryIds,
				DocumentIds = documentIds,
				DestDirId = destDirId,
				DirectoryId = id,
				Task = userTask
			});
			return userTask.Id;
		}

		/// <summary>
		/// Each shortcut returns as soon as it matches, so their order matters; the access-rights
		/// service is asked only when none matches.
		/// </summary>
		public bool HasRightsToDirectory(DocumentDirectory directory, User user, AccessType type, DocumentDirectory parentDirectory = null)
		{
			if (user == null)
			{
				return false;
			}
			if (directory == null)
			{
				return false;
			}
			// Access types that bypass the rights cache also reload the user, falling back to the
			// passed user when the reload returns null.
			if (ShouldBypassRightsCache(type))
			{
				user = _userService.Get(user.Id) ?? user;
			}
			if (directory.OwnerId == user.Id)
			{
				return true;
			}
			// Grants read on the user's own customer root only to users with no admin role.
			if (directory.Type.HasFlag(DirectoryType.Root) && directory.CustomerId == user.CustomerId && type == AccessType.Read && user.Roles.All((Role x) => x.Type != RoleType.Admin))
			{
				return true;
			}
			if (directory.Type.HasFlag(DirectoryType.Root) && user.IsSuperAdmin())
			{
				return true;
			}
			if (_customersService.IsAdmin(user.Roles, directory.CustomerId))
			{
				return true;
			}
			// For the customer's archive root, a user whose roles are all admin, including one
			// with no roles at all, is denied, as is Delete; any other access is granted.
			if (directory.Type.HasFlag(DirectoryType.CustomerArchiveRoot) && directory.CustomerId == user.CustomerId)
			{
				if (user.Roles.All((Role x) => x.Type == RoleType.Admin))
				{
					return false;
				}
				if (AccessType.Delete == type)
				{
					return false;
				}
				return true;
			}
			if (_customersService.IsAdmin(user.Roles, directory.CustomerId) && type == AccessType.Delete)
			{
				return true;
			}
			// A customer admin is granted access when the directory or its parent carries any of
			// these type flags and the directory belongs to the user's customer.
			if (IsAdmin(user, directory.CustomerId) && ((directory.Type & (DirectoryType.Muted | DirectoryType.Shared | DirectoryType.DeleteMark | DirectoryType.Buh)) != 0 || (parentDirectory != null && (parentDirectory.Type & (DirectoryType.Muted | DirectoryType.Shared | DirectoryType.DeleteMark | DirectoryType.Buh)) != 0)) && directory.CustomerId == user.CustomerId)
			{
				return true;
			}
			return _accessRightsService.HasRights(new CheckRightsRequest
			{
				Ids = new List<long> { directory.Id },
				User = user,
				EntityType = EntityTypes.Directory,
				Type = type,
				DoNotUserCache = ShouldBypassRightsCache(type)
			}).Contains(directory.Id);
		}

		/// <summary>
		/// Read, View and Archive may use the rights cache; every other access type bypasses it.
		/// </summary>
		private static bool ShouldBypassRightsCache(AccessType type)
		{
			if (type != AccessType.Read && type != AccessType.View)
			{
				return type != AccessType.Archive;
			}
			return false;
		}

		/// <summary>
		/// Delegates to the user's own admin check for the given customer.
		/// </summary>
		private static bool IsAdmin(User user, int customerId)
		{
			return user.IsAdmin(customerId);
		}
	}
}
