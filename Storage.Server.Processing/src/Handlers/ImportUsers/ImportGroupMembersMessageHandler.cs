/*
 * Syncs the members of one role with an LDAP group. The group is read by DN and the role by its
 * external id; if either is missing, the handler logs and stops without changes. Each group member
 * is matched to a user, and unmatched members are cached with the role. The matched user ids then
 * replace the role's current members: missing ones are added and extra ones are removed.
 */
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Impl.LDap;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class ImportGroupMembersMessageHandler : IMessageHandler<ImportGroupMembersMessage>
{
	private readonly ILdapProviderAuthService _ldapProviderAuthService;
	private readonly ILogger _logger;
	private readonly IRoleRepository _roleRepository;
	private readonly IUserRepository _userRepository;
	/// <summary>
	/// Maps a skipped-member key to the roles that member should get once imported.
	/// </summary>
	private readonly ICache<string, List<Role>> _skipedRoleMembers;

	public ImportGroupMembersMessageHandler(ILdapProviderAuthService ldapProviderAuthService, ILoggerFactory loggerFactory,
		IRoleRepository roleRepository, IUserRepository userRepository, ICache<string, List<Role>> skipedRoleMembers)
	{
		_ldapProviderAuthService = ldapProviderAuthService;
		_logger = loggerFactory.CreateLogger<ImportGroupMembersMessageHandler>();
		_roleRepository = roleRepository;
		_userRepository = userRepository;
		_skipedRoleMembers = skipedRoleMembers;
	}

	public void Handle(ImportGroupMembersMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);

		var groupAdMembers = _ldapProviderAuthService.GetRoleMembers(message.Settings, message.Role.Dn);
		if (groupAdMembers == null)
		{
			_logger.LogError("Not found group by DN: {RoleDn}", message.Role.Dn);
			return;
		}
		var role = _roleRepository.GetByExternalId(message.Role.Uid);
		if (role == null)
		{
			_logger.LogError("Not found role by externalId {RoleUid}", message.Role.Uid);
			return;
		}
		var newUserIds = new List<long>(groupAdMembers.Members.Count);
		foreach (var groupAdMember in groupAdMembers.Members)
		{
			// A member is looked up by contact login first and then by Get with the same value;
			// only a miss on both counts as unmatched.
			var user = _userRepository.GetByContactLogin(groupAdMember);
			if (user == null)
			{
				user = _userRepository.Get(groupAdMember);
			}
			if (user != null)
			{
				newUserIds.Add(user.Id);
			}
			else
			{
				// Unmatched members are remembered per member so the role can be applied later,
				// under the key that LdapExportService reads when it imports that user.
				var cachekey = LdapExportService.GetSkippedMemberKey(groupAdMember);
				// Read, append and write back: each write stores the whole list again and restarts
				// its 600-minute lifetime.
				var skip = _skipedRoleMembers[cachekey];
				if (skip != null)
				{
					skip.Add(role);
					_skipedRoleMembers.SetValue(cachekey, skip, minutes: 600);
				}
				else
				{
					_skipedRoleMembers.SetValue(cachekey, new List<Role> { role }, minutes: 600);
				}
				_logger.LogWarning("Not found user by contact login: {Member}. Add to cache.", groupAdMember);
			}
		}

		var currentRoleIds = _roleRepository.GetUserIds(role.Id);

		if (_logger.IsEnabled(LogLevel.Information))
			_logger.LogInformation("Role {RoleId} DN: {RoleDn}  Old members count: {Count} New members count: {UserIdsCount}", role.Id, message.Role.Dn, currentRoleIds.Count, newUserIds.Count);

		// These are set differences on ids, which also drop duplicates. Example: new members 1, 2,
		// 3 and current 2, 4 give add 1, 3 and remove 4; user 2 is left alone.
		var add = newUserIds.Except(currentRoleIds);
		var remove = currentRoleIds.Except(newUserIds);

		// Adds run before removals; with an empty group the add set is empty and every current
		// member is removed.
		foreach (var addUserId in add)
		{
			_roleRepository.AddUserRole(addUserId, role.Id);
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Add role {RoleId} DN: {RoleDn} to user {UserId} ", role.Id, message.Role.Dn, addUserId);
		}

		foreach (var removeUserId in remove)
		{
			_roleRepository.DeleteUserRole(removeUserId, role.Id);
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Delete role {RoleId} DN: {RoleDn} to user {UserId} ", role.Id, message.Role.Dn, removeUserId);
		}
	}
}
