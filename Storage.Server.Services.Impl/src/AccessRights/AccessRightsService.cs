/*
 * Answers which users and roles may access entities of a given type, and changes those grants, on
 * top of separate repositories for user rights and role rights. Reads merge role and user rows:
 * per entity they keep the strongest right that meets the requested access type, or map each
 * entity to the users who can reach it. Both read results are held in two string-keyed caches.
 * Every write path clears both caches so the next read goes back to the repositories, and revokes
 * then run a lazily created visibility-loss detector for the affected users. Synchronous members
 * block on the async ones through Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Services.Impl.AccessRights;

/// <summary>Represents service to work with access rights.</summary>
public sealed class AccessRightsService : IAccessRightsService, IDisposable
{
	/// <summary>Creates instance of <see cref="AccessRightsService" />.</summary>
	/// <param name="userAccessRightsRepository">Repository of user access rights.</param>
	/// <param name="roleRepository">Repository of roles.</param>
	/// <param name="roleAccessRightsRepository">Repository of role access rights.</param>
	/// <param name="visibilityLossDetector">Ленивая ссылка на сервис детекции потери видимости.</param>
	/// <param name="loggerFactory">Logger factory.</param>
	public AccessRightsService(IUserAccessRightsRepository userAccessRightsRepository,
		IRoleRepository roleRepository,
		IRoleAccessRightsRepository roleAccessRightsRepository,
		Lazy<IEntityVisibilityLossDetector> visibilityLossDetector,
		ILoggerFactory loggerFactory)
	{
		// _cacheList holds the entity-to-user-ids maps built by GetUsersAccessRights; _cacheDict
		// holds the entity-to-right maps built by GetAccessRights.
		_cacheList = new Cache<Dictionary<long, List<long>>>();
		_cacheDict = new Cache<Dictionary<long, AccessRight>>();
		_userAccessRightsRepository = userAccessRightsRepository;
		_roleRepository = roleRepository;
		_roleAccessRightsRepository = roleAccessRightsRepository;
		// Kept lazy so the detector is only created when a revoke first reads Value, inside
		// TryDetectAccessLoss.
		_visibilityLossDetector = visibilityLossDetector;
		_logger = loggerFactory.CreateLogger(GetType());
	}

	#region Синхронные методы.
	
	/// <summary>
	/// Flattens the user's role and user rights into entity ids, optionally keeping only rows whose
	/// Type satisfies HasRights(accessType). Role ids come first, then user ids, and Distinct
	/// removes overlaps: role rights on 5 and 7 plus user rights on 7 and 9 give [5, 7, 9]. The
	/// call blocks on the async lookup.
	/// </summary>
	public List<long> GetRightIds(User user, EntityTypes types, AccessType? accessType = null)
	{
		var rights = GetRightsAsync(user, types).Result;
		var ids = new List<long>();

		// In GetRightsAsync's no-role branch only UserAccessRights is assigned, so both lists are
		// checked before use.
		if (rights.RoleAccessRights.FastAny())
		{
			ids = rights.RoleAccessRights
				.Where(s => accessType == null || s.Type.HasRights(accessType.Value))
				.Select(x => x.EntityId)
				.ToList();
		}
		
		if (rights.UserAccessRights.FastAny())
		{
			var entities = rights.UserAccessRights
				.Where(s => accessType == null || s.Type.HasRights(accessType.Value))
				.Select(x => x.EntityId);

			// When there were no role rights, ids is still the empty list created above.
			ids.AddRange(entities);
		}

		return ids.Distinct().ToList();
	}
	
	/// <summary>
	/// A user with roles gets one combined query for the user id and all role ids, and each row is
	/// sorted by Kind into the role or user list. A user without roles gets only the synchronous
	/// GetByUser result, and RoleAccessRights stays as the response object created it.
	/// </summary>
	public async Task<AccessRightResponse> GetRightsAsync(User user, EntityTypes types)
	{
		ArgumentNullException.ThrowIfNull(user);

		var result = new AccessRightResponse();
		
		// Получаем ID ролей пользователя.
		if (user.Roles?.Count > 0)
		{
			var roles = user.Roles.Select(x => x.Id).ToList();
			result.RoleAccessRights = new List<RoleAccessRight>();
			result.UserAccessRights = new List<UserAccessRight>();

			// Загружаем все права пользователя разом, что снижает нагрузку на БД и соединения с ней.
			var accessRights = await _userAccessRightsRepository
				.GetCommonByUserAsync(new List<long>{ user.Id }, roles, types)
				.ConfigureAwait(false);

			// Each row is copied field for field. The switch has no default, so a row of any other
			// Kind is left out of both lists.
			foreach (var right in accessRights)
			{
				switch (right.Kind)
				{
					case AccessRightKind.Role:
						result.RoleAccessRights.Add(new RoleAccessRight
						{
							Type = right.Type,
							EntityId = right.EntityId,
							EntityType = right.EntityType,
							OwnerId = right.OwnerId,
							PrincipalId = right.PrincipalId
						});
						break;
					case AccessRightKind.User:
						result.UserAccessRights.Add(new UserAccessRight
						{
							Type = right.Type,
							EntityId = right.EntityId,
							EntityType = right.EntityType,
							OwnerId = right.OwnerId,
							PrincipalId = right.PrincipalId
						});
						break;
				}
			}
		}
		else
		{
			result.UserAccessRights = _userAccessRightsRepository.GetByUser(new List<long> { user.Id }, types);
		}

		return result;
	}

	/// <summary>
	/// Roles are looked up per customer group because GetByUserIds is scoped to one customer id.
	/// User rights are then loaded once for every user in the list.
	/// </summary>
	private AccessRightResponse GetRights(List<User> users, EntityTypes types)
	{
		ArgumentNullException.ThrowIfNull(users);

		var result = new AccessRightResponse();

		foreach (var group in users.GroupBy(x => x.CustomerId).ToList())
		{
			var roles = _roleRepository.GetByUserIds(group.Select(x => x.Id).ToList(), group.Key);

			if (roles?.Count > 0)
			{
				result.RoleAccessRights = _roleAccessRightsRepository.GetByRole(roles.Select(x => x.Id).ToList(), types);
			}
		}

		result.UserAccessRights = _userAccessRightsRepository.GetByUser(users.Select(x => x.Id).ToList(), types);

		return result;
	}

	/// <summary>
	/// Always asks for Read and sets LoadAll. User rights are therefore loaded for every id, even
	/// ones already covered by a role, so a stronger user right can replace a role right.
	/// </summary>
	public async Task<Dictionary<long, AccessRight>> GetRightsAsync(List<long> ids, User user, EntityTypes types, ISessionContext? context = null)
	{
		return await GetAccessRights(new CheckRightsRequest { User = user, Ids = ids, EntityType = types, Type = AccessType.Read, 
			Context = context, LoadAll = true}).ConfigureAwait(false);
	}

	/// <summary>
	/// Blocking variant without LoadAll: user rights are only fetched for ids that role rights left
	/// uncovered.
	/// </summary>
	public Dictionary<long, AccessRight> GetRights(ICollection<long> ids, User user, EntityTypes types, AccessType type)
	{
		return GetRights(new CheckRightsRequest { User = user, Ids = ids, Type = type, EntityType = types });
	}

	/// <summary>
	/// Returns every role row and then every user row on the entity, with no filtering or merging.
	/// An entity shared with two roles and one user yields three entries.
	/// </summary>
	public List<AccessRight> GetRights(long entityId, EntityTypes types)
	{
		var result = new List<AccessRight>();
		var roleAccessRights = _roleAccessRightsRepository.GetByEntityId(types, entityId);
		var userAccessRights = _userAccessRightsRepository.Get(types, entityId);

		foreach (var accessRight in roleAccessRights)
		{
			result.Add(Map(accessRight));	
		}

		foreach (var accessRight in userAccessRights)
		{
			result.Add(Map(accessRight));
		}

		return result;
	}

	/// <summary>Gets shared rights for user.</summary>
	/// <param name="user">User.</param>
	/// <param name="types">Type of access right.</param>
	/// <returns>Access rights.</returns>
	public AccessRightResponse GetShared(User user, EntityTypes types)
	{
		// Looks up rights by OwnerId, meaning grants this user created. Role rights are only
		// queried when the user has roles.
		ArgumentNullException.ThrowIfNull(user);

		var result = new AccessRightResponse();

		if (user.Roles?.Count > 0)
		{
			result.RoleAccessRights = _roleAccessRightsRepository.GetByOwner(user.Id, types);
		}

		result.UserAccessRights = _userAccessRightsRepository.GetByOwner(user.Id, types);

		return result;
	}

	/// <summary>Gets rights.</summary>
	/// <param name="request">Request.</param>
	/// <returns>Access rights.</returns>
	private Dictionary<long, AccessRight> GetRights(CheckRightsRequest request)
	{
		// Blocks the caller until the async lookup finishes.
		ArgumentNullException.ThrowIfNull(request);	
		return GetAccessRights(request).Result;
	}
	
	private async Task<Dictionary<long, AccessRight>> GetAccessRights(CheckRightsRequest request)
	{
		var entityIds = request.Ids;
		var user = request.User;
		var types = request.EntityType;
		var type = request.Type;
		var loadAll = request.LoadAll;
		var sessionContext = request.Context;

		// An empty dictionary comes back here whenever there is no user.
		if (user == null)
		{
			// Returned without caching.
			return new Dictionary<long, AccessRight>(0);
		}

		entityIds ??= new List<long>(0);

		// The key depends on id order and every request option. For ids [3, 8], user 42 and
		// loadAll false it reads "3_8_42_<types>_<type>_False", so [8, 3] is a separate entry.
		// Empty ids give a key that starts with "_".
		var cachedKey = $"{string.Join("_", entityIds)}_{user.Id}_{types}_{type}_{loadAll}";
		
		// DoNotUserCache only skips the read; the fresh result is still stored at the end.
		if (!request.DoNotUserCache)
		{
			var cachedValue = _cacheDict[cachedKey];
			if (cachedValue != null)
			{
				return cachedValue;
			}
		}
		
		var result = new Dictionary<long, AccessRight>(entityIds.Count);

		if (user.Roles?.Count > 0)
		{
			// Получаем права доступа по ролям.
			var roleAccessRights = await _roleAccessRightsRepository.GetAsync(user.Roles.Select(x => x.Id).ToArray(),
				types, entityIds, sessionContext).ConfigureAwait(false);

			foreach (var roleAccessRight in roleAccessRights)
			{
				// Rows whose Type is below the requested one are skipped. When several rows hit
				// the same entity the greater Type wins, and an equal Type keeps the row seen
				// first.
				if (roleAccessRight.Type >= type)
				{
					if (result.TryGetValue(roleAccessRight.EntityId, out var accessRight))
					{
						if (accessRight.Type < roleAccessRight.Type)
						{
							result[roleAccessRight.EntityId] = Map(roleAccessRight);
						}
					}
					else
					{
						result.Add(roleAccessRight.EntityId, Map(roleAccessRight));
					}
				}
			}
		}

		// Нужно ли загружать доступы для всех сущностей?
		IEnumerable<long> loadIds;
		// Only entities not already granted through a role need a user-rights query. For ids [1,
		// 2, 3] with a role right on 2, loadIds is [1, 3]. With empty ids loadIds is empty in both
		// branches, so user rights are only loaded when loadAll is set.
		if (result.Keys.FastAny())
		{
			// Находим идентификаторы сущностей, для которых не удалось получить права доступа по ролям -> доступы по ним нужно получить по пользователю.
			loadIds = entityIds.Except(result.Keys.ToList().Select(x => x)).ToList();
		}
		else
		{
			// Если прав по ролям нет, то будем загружать права доступа по всем сущностям.
			loadIds = entityIds;
		}

		// LoadAll resets loadIds to every requested id, so user rights are also read for
		// role-covered entities.
		if (loadIds.Count() > 0 || loadAll)
		{
			if(loadAll)
				loadIds = entityIds;
			
			// Получаем права доступа по пользователю.
			var userAccessRights = await _userAccessRightsRepository.GetAsync(user.Id, types, loadIds.ToList(), sessionContext).ConfigureAwait(false);

			// Same filter and strongest-wins merge as for role rows, which lets a user right
			// replace a weaker role right on the same entity.
			foreach (var userAccessRight in userAccessRights)
			{
				if (userAccessRight.Type >= type)
				{
					if (result.TryGetValue(userAccessRight.EntityId, out var accessRight))
					{
						if (accessRight.Type < userAccessRight.Type)
						{
							result[userAccessRight.EntityId] = Map(userAccessRight);
						}
					}
					else
					{
						result.Add(userAccessRight.EntityId, Map(userAccessRight));
					}
				}
			}
		}
		
		// Every computed result is cached at medium priority, including empty ones.
		_cacheDict.SetValue(cachedKey, result, ReplacementPriorityLevel.Medium);
		
		return result;
	}
	
	/// <summary>
	/// HasAccess is always true because only existing grants are mapped. Kind records which
	/// repository the right came from, and OwnerId is not carried over.
	/// </summary>
	private static AccessRight Map(RoleAccessRight accessRight)
	{
		return new AccessRight
		{
			Id = accessRight.EntityId,
			EntityType = (EntityTypes)accessRight.EntityType,
			Type = accessRight.Type,
			HasAccess = true,
			Kind = AccessRightKind.Role,
			PrincipalId = accessRight.PrincipalId
		};
	}

	private static AccessRight Map(UserAccessRight accessRight)
	{
		return new AccessRight
		{
			Id = accessRight.EntityId,
			EntityType = (EntityTypes)accessRight.EntityType,
			Type = accessRight.Type,
			HasAccess = true,
			Kind = AccessRightKind.User,
			PrincipalId = accessRight.PrincipalId
		};
	}

	/// <summary>Indicates whether user has rights.</summary>
	/// <param name="id">Entity ID.</param>
	/// <param name="user">User.</param>
	/// <param name="types">Entity type.</param>
	/// <param name="type">Access type.</param>
	/// <returns>TRUE - user has rights. FALSE - otherwise.</returns>
	public bool HasRights(long id, User user, EntityTypes types, AccessType type)
	{
		// A null user has no rights and is not passed on to GetAccessRights.
		if (user == null)
			return false;

		var requestData = new CheckRightsRequest
		{
			User = user,
			Type = type,
			EntityType = types,
			Ids = new List<long>(1) { id }
		};
		
		var accessRights = GetRights(requestData);
		// Beyond the >= filter in GetAccessRights, the entry must also have HasAccess and satisfy
		// HasRights for the requested type.
		if (accessRights.TryGetValue(id, out var accessRight) && accessRight.HasAccess && accessRight.Type.HasRights(type))
		{
			return true;
		}

		return false;
	}

	/// <summary>Indicates whether user has rights.</summary>
	/// <param name="ids">Entity IDs.</param>
	/// <param name="user">User.</param>
	/// <param name="types">Entity type.</param>
	/// <param name="type">Access type.</param>
	/// <returns>List of entities to which the user has access rights.</returns>
	public List<long> HasRights(ICollection<long> ids, User user, EntityTypes types, AccessType type)
	{
		return HasRights(new CheckRightsRequest
		{
			EntityType = types,
			Type = type,
			Ids = ids,
			User = user
		});
	}

	/// <summary>Indicates whether user has rights.</summary>
	/// <param name="request">Request.</param>
	/// <returns>List of entities to which the user has access rights.</returns>
	public List<long> HasRights(CheckRightsRequest request)
	{
		// GetRights already rejects a null request; this check fails before request.Ids is read.
		ArgumentNullException.ThrowIfNull(request);
		
		var ids = request.Ids;
		var type = request.Type;
		
		var resultDict = GetRights(request);
		var result = new List<long>(resultDict.Count);
		
		// With ids, the result follows the request's order and includes only the ids that passed
		// the check. With no ids, every entry the lookup returned is checked instead.
		if (ids.FastAny())
		{
			foreach (var id in ids)
			{
				if (resultDict.TryGetValue(id, out var accessRight) && accessRight.HasAccess && accessRight.Type.HasRights(type))
				{
					result.Add(id);
				}
			}
		}
		else
		{
			foreach (var kv in resultDict)
			{
				var accessRight = kv.Value;

				if (accessRight.HasAccess && accessRight.Type.HasRights(type))
				{
					result.Add(kv.Key);
				}
			}
		}
		
		return result;
	}

	/// <summary>Returns user who has access rights to entities.</summary>
	/// <param name="entityIds">Entity IDs.</param>
	/// <param name="types">Entity type.</param>
	/// <returns>IDs of users.</returns>
	private List<long> GetUserWhoHasAccessRights(List<long> entityIds, EntityTypes types)
	{
		// Thin pass-through with the arguments reordered to the repository's signature.
		return _userAccessRightsRepository.GetUserWhoHasAccessRights(types, entityIds);
	}

	/// <summary>Returns user who has access rights to entities.</summary>
	/// <param name="entityIds">Entity IDs.</param>
	/// <param name="types">Entity type.</param>
	/// <returns>IDs of users.</returns>
	public async Task<Dictionary<long, List<long>>> GetUsersAccessRights(ICollection<long> entityIds, EntityTypes types)
	{
		// An empty or null id collection returns a new empty map, which is not cached.
		if (!entityIds.FastAny())
		{
			return new Dictionary<long, List<long>>(0);
		}

		// Key is the joined ids plus the type, so the same ids in another order are cached
		// separately.
		var cachedKey = $"{string.Join("_", entityIds)}_{types}";

		var cachedValue = _cacheList[cachedKey];
		if (cachedValue != null)
		{
			return cachedValue;
		}

		var rightsQuery = await _userAccessRightsRepository.GetCommonAsync(types, entityIds).ConfigureAwait(false);
		// Materialized once so the two Kind filters below do not enumerate the query twice.
		var rights = rightsQuery as CommonAccessRight[] ?? rightsQuery.ToArray();
		
		var roleRights = rights
			.Where(x => x.Kind == AccessRightKind.Role)
			.GroupBy(x => x.EntityId)
			.ToList();
		
		var userRights = rights
			.Where(x => x.Kind == AccessRightKind.User)
			.GroupBy(x => x.EntityId)
			.ToList();

		// User rows give user ids directly, with duplicates removed. Role rows are expanded to
		// their members' user ids through the role repository.
		var result = new Dictionary<long, List<long>>(rights.Length);
		foreach (var group in userRights)
		{
			result[group.Key] = group.Select(x => x.PrincipalId).Distinct().ToList();
		}

		foreach (var group in roleRights)
		{
			var entityId = group.Key;
			var idsRole = group.Select(x => x.PrincipalId).ToList();
			var idsUsers = _roleRepository.GetUserIds(idsRole);
			
			// TryAdd fails when the entity already has direct users; the lists are then merged and
			// deduplicated. Entity 10 with users [1, 2] and a role whose members are [2, 3] ends
			// with [1, 2, 3]. A role-only entity keeps GetUserIds' list as returned.
			if (!result.TryAdd(entityId, idsUsers))
			{
				var from = result[entityId];
				from.AddRange(idsUsers);
				result[entityId] = from.Distinct().ToList();
			}
		}

		_cacheList.SetValue(cachedKey, result, ReplacementPriorityLevel.Medium);

		return result;
	}
	
	/// <summary>
	/// Clears both caches and then saves one row per distinct role and entity id: two roles and
	/// three ids give six rows. The ids themselves are not deduplicated.
	/// </summary>
	public void AddRoles(ICollection<long> ids, ICollection<long> roleIds, EntityTypes entityType, AccessType accessType, long? ownerId = null)
	{
		ArgumentNullException.ThrowIfNull(ids);
		ArgumentNullException.ThrowIfNull(roleIds);
		
		ClearCache();

		var accessRights = new List<RoleAccessRight>();	
		foreach (var roleId in roleIds.Distinct())
		{
			foreach (var id in ids)
			{
				accessRights.Add(new RoleAccessRight
				{
					PrincipalId = roleId,
					Type = accessType,
					EntityId = id,
					EntityType = (int)entityType,
					OwnerId = ownerId
				});
			}
		}

		_roleAccessRightsRepository.Save(accessRights);
	}

	/// <summary>
	/// Both caches are cleared together because any change to rights can alter both entity-to-right
	/// and entity-to-user results.
	/// </summary>
	public void ClearCache()
	{
		_cacheDict.Clear();
		_cacheList.Clear();
	}
	
	/// <summary>
	/// Same cross product as AddRoles, using distinct user ids; the cache is cleared before saving.
	/// </summary>
	public void AddUsers(ICollection<long> ids, ICollection<long> userIds, EntityTypes entityType, AccessType accessType, long? ownerId = null)
	{
		ArgumentNullException.ThrowIfNull(userIds);
		ArgumentNullException.ThrowIfNull(ids);
		
		ClearCache();

		var accessRights = new List<UserAccessRight>();	
		foreach (var userId in userIds.Distinct())
		{
			foreach (var id in ids)
			{
				accessRights.Add(new UserAccessRight
				{
					PrincipalId = userId,
					Type = accessType,
					EntityId = id,
					EntityType = (int)entityType,
					OwnerId = ownerId
				});
			}
		}

		_userAccessRightsRepository.Save(accessRights);
	}

	/// <summary>
	/// Makes roleIds the full set of roles with rights on the entity. A role not yet present gets a
	/// new row with accessType and owner user?.Id. Existing rows whose Type differs from accessType
	/// are added to the save batch as loaded. Roles missing from roleIds are deleted. No
	/// visibility-loss check runs here.
	/// </summary>
	public void GrantRoleAccessToEntity(ICollection<long> roleIds, EntityTypes entityType, long entityId, AccessType accessType, User user = null)
	{
		var ids = roleIds.ToList();
		var rights = _roleAccessRightsRepository.GetByEntityId(entityType, entityId).ToList();

		var rightsToSave = new List<RoleAccessRight>();
		foreach (var roleId in ids)
		{
			if (rights.All(right => right.PrincipalId != roleId))
			{
				rightsToSave.Add(new RoleAccessRight
				{
					EntityId = entityId,
					EntityType = (int)entityType,
					PrincipalId = roleId,
					Type = accessType,
					OwnerId = user?.Id
				});
			}
		}

		rightsToSave.AddRange(rights.Where(right => right.Type != accessType));
			
		if (rightsToSave.FastAny())
		{
			_roleAccessRightsRepository.Save(rightsToSave);
		}

		// Existing roles {1, 2} with roleIds {2, 3}: role 3 gets a new row and role 1's row is
		// deleted.
		var rolesToDelete = rights.Where(right => !ids.Contains(right.PrincipalId)).Select(right => right.PrincipalId).ToList();
			
			if (rolesToDelete.FastAny())
			{
				_roleAccessRightsRepository.Delete(entityType, entityId, rolesToDelete);
			}

		_roleAccessRightsRepository.Save(rightsToSave);
		// The cache is cleared only after the repository changes, so reads that come after this
		// call see the new grants.
		ClearCache();
	}

	public void RevokeRoleAccessToEntity(ICollection<long> roleIds, EntityTypes entityType, long entityId)
	{
		// The cache is cleared before detection so the detector's access recalculation sees the
		// revoked state. Member user ids are resolved inside the lambda, so a failing role lookup
		// is also caught and logged.
		_roleAccessRightsRepository.Delete(entityType, entityId, roleIds);
		ClearCache();

		// После отзыва и сброса кэша прав проверяем, не пропали ли у кого-то из затронутых пользователей
		// сразу весь доступ к вложенным файлам и документам этой сущности.
		TryDetectAccessLoss(entityType, entityId, () => _roleRepository.GetUserIds(roleIds));
	}
	
	public void GrantUserAccessToEntity(ICollection<long> userIds, EntityTypes entityType, long entityId, AccessType accessType, User user)
	{
		// The granting user is required here because its Id becomes OwnerId on each new row.
		ArgumentNullException.ThrowIfNull(user);

		var ids = userIds.ToList();
		// Same flow as GrantRoleAccessToEntity: add missing users, pass back rows of another type,
		// delete users not listed.
		var rights = _userAccessRightsRepository.Get(entityType, entityId).ToList();

		var rightsToSave = new List<UserAccessRight>();
		foreach (var id in ids)
		{
			if (rights.All(right => right.PrincipalId != id))
			{
				rightsToSave.Add(new UserAccessRight
				{
					EntityId = entityId,
					EntityType = (int)entityType,
					PrincipalId = id,
					Type = accessType,
					OwnerId = user.Id
				});
			}
		}

		rightsToSave.AddRange(rights.Where(right => right.Type != accessType));
		
		if (rightsToSave.FastAny())
		{
			_userAccessRightsRepository.Save(rightsToSave);
		}

		var usersToDelete = rights.Where(right => !ids.Contains(right.PrincipalId)).Select(right => right.PrincipalId).ToList();
		
		if (usersToDelete.FastAny())
		{
			_userAccessRightsRepository.Delete(entityType, entityId, usersToDelete);
		}

		_userAccessRightsRepository.Save(rightsToSave);
		ClearCache();
	}

	public void RevokeUserAccessToEntity(ICollection<long> userIds, EntityTypes entityType, long entityId)
	{
		_userAccessRightsRepository.Delete(entityType, entityId, userIds);
		// The revoked user ids are passed to the detector unchanged.
		ClearCache();

		// После отзыва и сброса кэша прав проверяем, не пропали ли у кого-то из затронутых пользователей
		// сразу весь доступ к вложенным файлам и документам этой сущности.
		TryDetectAccessLoss(entityType, entityId, () => userIds);
	}

	/// <summary>
	/// Выполняет детекцию потери видимости после отзыва прав по тем пользователям, у кого права на сущность
	/// были отняты.
	/// </summary>
	/// <remarks>
	/// Ошибка детекции проглатывается и пишется в лог: отзыв прав уже выполнен, а неуспех детекции не должен
	/// его откатывать. Детекция выполняется после сброса кэша, чтобы пересчёт доступа шёл по актуальным правам.
	/// </remarks>
	private void TryDetectAccessLoss(EntityTypes entityType, long entityId, Func<ICollection<long>> resolveRevokedUserIds)
	{
		try
		{
			// The resolver and the first Value access both run inside the try, so failures in the
			// role lookup or in creating the detector are logged as well.
			var revokedUserIds = resolveRevokedUserIds();
			_visibilityLossDetector.Value.DetectAccessLoss(entityType, entityId, revokedUserIds);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Не удалось выполнить детекцию потери доступа для сущности {EntityType}/{EntityId}.",
				entityType, entityId);
		}
	}
	
	private List<long> UsersWithAccessToEntity(long id, EntityTypes entityType)
	{
		// Thin wrapper; note this repository takes the type first, while the role repository below
		// takes the id first.
		return _userAccessRightsRepository.GetUsersByEntity(entityType, id);
	}

	private List<long> RolesWithAccessToEntity(long id, EntityTypes entityType)
	{
		return _roleAccessRightsRepository.GetRolesByEntity(id, entityType);
	}

	/// <summary>Deletes entity from access rights.</summary>
	/// <param name="entityType">Entity type.</param>
	/// <param name="entityIds">Entity IDs.</param>
	/// <returns>Always TRUE.</returns>
	public bool DeleteEntityAccessRights(EntityTypes entityType, ICollection<long> entityIds)
	{
		// Materialized once and shared by both deletes. Role rights are removed before user
		// rights, and the cache is cleared afterwards.
		var entitiesArray = entityIds.ToList();
		_roleAccessRightsRepository.Delete(entityType, entitiesArray);
		_userAccessRightsRepository.Delete(entityType, entitiesArray);

		ClearCache();
		return true;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// Disposes both caches; the null-conditional calls tolerate a field that was never
		// assigned.
		_cacheDict?.Dispose();
		_cacheList?.Dispose();
	}

	// ---- Fields ---------------------------------------------------------------------

	private readonly IUserAccessRightsRepository _userAccessRightsRepository;
	private readonly IRoleRepository _roleRepository;
	private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
	private readonly Lazy<IEntityVisibilityLossDetector> _visibilityLossDetector;
	private readonly ILogger _logger;

	/// <summary>
	/// Keyed by ids, user id, entity type, access type and LoadAll, as built in GetAccessRights.
	/// </summary>
	private readonly Cache<string, Dictionary<long, AccessRight>> _cacheDict;
	/// <summary>
	/// Keyed by the joined entity ids and entity type, as built in GetUsersAccessRights.
	/// </summary>
	private readonly Cache<string, Dictionary<long, List<long>>> _cacheList;
	#endregion
}
