/*
 * Imports LDAP users for a customer. Handle passes each uid in the message to the LDAP export
 * service; an exception is logged with the customer id and uid, and the loop goes on to the next
 * uid. The private helpers each sync one part of an imported user with stored data: position and
 * manager, a linked mailbox on an integrated mail server, the manager link of subordinates, and
 * role memberships. For roles, each change set is the difference between what is stored and what
 * the import asks for.
 */
using System.Globalization;
using System.Security.Cryptography;
using Bsa.Msa.Common.Services.MessageHandling;
using FileStorage.Contracts.Rest.Impl;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Avatars;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class ImportSigleUserMessageHandler : IMessageHandler<ImportSigleUserMessage>
{
	private readonly IAvatarUploadService _avatarUploadService;
	private readonly IRoleRepository _roleRepository;
	private readonly IAvatarsRepository _avatarsRepository;
	private readonly IUserRepository _userRepository;
	private readonly ILogger _logger;
	private readonly IUserPositionsRepository _userPositionsRepository;
	/// <summary>
	/// Keys present here are skipped when subordinates are linked to their manager.
	/// </summary>
	private readonly ICache<string, UserManagerContainer> _managerLoadedCache;
	private readonly IEmailService _emailService;
	private readonly IEmailServerIntegrationService _emailServerIntegrationService;
	private readonly ILdapExportService _ldapExportService;
	private readonly IUserEmailService _userEmailService;

	public ImportSigleUserMessageHandler(ILoggerFactory loggerFactory, IRoleRepository roleRepository,
		IAvatarUploadService avatarUploadService, IAvatarsRepository avatarsRepository,
		IUserRepository userRepository, ICache<string, UserManagerContainer> managerLoadCache,
		IUserPositionsRepository userPositionsRepository, IEmailService emailService, IEmailServerIntegrationService emailServerIntegrationService,
		ILdapExportService ldapExportService, IUserEmailService userEmailService)
	{
		_logger = loggerFactory.CreateLogger<ImportSigleUserMessageHandler>();
		_roleRepository = roleRepository;
		_avatarUploadService = avatarUploadService;
		_avatarsRepository = avatarsRepository;
		_userRepository = userRepository;
		_managerLoadedCache = managerLoadCache;
		_userPositionsRepository = userPositionsRepository;
		_emailService = emailService;
		_emailServerIntegrationService = emailServerIntegrationService;
		_ldapExportService = ldapExportService;
		_userEmailService = userEmailService;
	}

	public void Handle(ImportSigleUserMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);
		foreach (string uid in message.UIds)
		{
			// The try is per uid, so one failing user does not stop the import of the others.
			try
			{
				_ldapExportService.ExportUser(uid, message.Settings, message.CustomerId);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "CustomerId:{MessageCustomerId};Save {Uid} user error:{ExMessage}", message.CustomerId, uid, e.Message);
			}
		}
	}

	private void UpdateUserPosition(AddAdminUserRequest request, long userId)
	{
		var position = request.Position ?? string.Empty;
		var existPosition = _userPositionsRepository.GetByUser(userId).FirstOrDefault();
		// Runs when a position or a manager login is given. The manager is resolved by contact
		// login, and an unmatched login leaves the parent null. An existing row is updated only
		// when its position or parent differs; otherwise a new row is saved.
		if (!string.IsNullOrWhiteSpace(position) || !string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
		{
			//find parent
			long? parentId = null;
			if (!string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
			{
				var managerUser = _userRepository.GetByContactLogin(request.ManagerLdapLogin);
				parentId = managerUser?.Id;
			}
			if (existPosition != null)
			{
				if (existPosition.Position != position || existPosition.ParentUserId != parentId)
				{
					existPosition.Position = position;
					existPosition.ParentUserId = parentId;
					_userPositionsRepository.Update(existPosition);
				}
				return;
			}

			if (existPosition == null)
			{
				_userPositionsRepository.Save([new UserPositionItem { Position = position, UserId = userId, ParentUserId = parentId }]);
			}
			return;
		}
		// With neither a position nor a manager login, the user's existing position row is
		// deleted.
		if (existPosition != null && string.IsNullOrWhiteSpace(position) && string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
		{
			_userPositionsRepository.Delete(new[] { existPosition.Id });
		}
	}

	/// <summary>
	/// Links the import's LinkEmail mailbox to the user. Nothing happens when LinkEmail is blank,
	/// when no mail server is found for the email's domain and customer, when that server has no
	/// integration set up, or when the user already has emails. Every exception, including First
	/// finding no user, is caught and logged, so linking never fails the caller.
	/// </summary>
	private void LinkEmailToUser(AddAdminUserRequest dataUser, long userId)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(dataUser.LinkEmail))
			{
				return;
			}
			var user = _userRepository.GetByIds(new List<long> { userId }).First();
			var email = dataUser.LinkEmail;
			var emailServer = _emailService.FindServerByDomain(email, dataUser.CustomerId).FirstOrDefault();
			if (emailServer == null || !_emailServerIntegrationService.HasIntegrationSetup(emailServer))
			{
				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Ldap  sync. Email {Email} not linked to {ContactExternalId} Not found server or has not ssh integration", email, user.Contact.ExternalId);
				return;
			}
			if (_userEmailService.GetUserEmails(user).FastAny())
			{
				_logger.LogWarning("Already linked {UserEmail} to {ContactExternalId}", user.Email,
					user.Contact.ExternalId);
				return;
			}

			var newEmail = new UserEmail();
			// Builds a password from cryptographically random bytes and appends a fixed suffix,
			// likely to meet a password policy.
			var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) + "Fa1@";
			// The 16 random bytes become 32 hex characters, so with the suffix the password is 36
			// characters long; the same value is set on the server when the mailbox already
			// exists.
			newEmail.Password = pass;
			newEmail.Email = email;
			newEmail.UserId = user.Id;
			newEmail.EmailServer = emailServer;
			newEmail.EmailOrigin = ItemOrigin.Ldap;
			var status = _emailServerIntegrationService.CheckEmailExists(newEmail);
			// An Invalid status stops here. Exists sets the server mailbox to the new password
			// before saving it as an existing link. Any other status saves a new linked email.
			if (status == EmailExistsStatus.Invalid)
			{
				_logger.LogError("Invalid email by server {Email}", email);
				return;
			}

			if (status == EmailExistsStatus.Exists)
			{
				_emailServerIntegrationService.ChangePassword(pass, newEmail);
				_logger.LogWarning("Link already exists {Email} to {ContactExternalId}", email, user.Contact.ExternalId);
				_emailService.SaveExists(newEmail, user, true);
				return;
			}

			var saveEmailData = new SaveEmailRequest
			{
				Email = newEmail,
				User = user,
				IsLink = true
			};

			_emailService.Save(saveEmailData);
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Success linked email password user: {ContactExternalId}; {UserEmail}", user.Contact.ExternalId, user.Email);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Link email {DataUserLinkEmail} error, {EMessage}", dataUser.LinkEmail, e.Message);
		}
	}

	/// <summary>
	/// Links this user as the manager of their subordinates. Subordinate DNs missing from the
	/// manager cache are looked up as contact logins, and the users found get this user's id as
	/// their manager. Nothing is written when no DN remains or no user matches.
	/// </summary>
	private void LoadSubordinates(ImportSigleUserMessage message, AddLdapUser data, ChatUserShort user)
	{
		//у пользователя грузим список его подчиненных
		if (data.SubordinatesDn.FastAny())
		{
			var needLoadManagers = data.SubordinatesDn.Where(x => !_managerLoadedCache.IsExists(x)).ToList();
			if (needLoadManagers.FastAny())
			{
				var userIds = _userRepository.GetByContactLogins(needLoadManagers).Select(x => x.Id).ToList();
				if (userIds.FastAny())
				{
					_userPositionsRepository.UpdateManager(userIds, user.Id);
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("Write manager {UserId} for users: {Join}", user.Id, string.Join(',', userIds.Select(static x => x.ToString(CultureInfo.InvariantCulture))));
				}
			}
		}
	}

	/// <summary>
	/// Syncs the user's LDAP roles. Only stored roles of type User with an external id take part;
	/// the import's roles are found by external id, and unmatched ones are logged and skipped.
	/// Example: stored 5, 7 and imported 7, 9 delete 5 and add 9. Finally, Customer-type roles
	/// belonging to a customer other than the user's are removed.
	/// </summary>
	private void UpdateRoles(ImportSigleUserMessage message, AddLdapUser data, ChatUserShort user)
	{
		var existsRoles = _roleRepository.GetByUserIds(new List<long> { user.Id }, message.CustomerId);
		var existsRoleIds = existsRoles.Where(x => x.Type == RoleType.User && !string.IsNullOrWhiteSpace(x.ExternalId)).Select(x => x.Id).ToList();
		var toAdd = new List<long>();
		// A null Roles counts as an empty list, which removes every synced role.
		foreach (var role in data.Roles ?? new List<AdminAddRoleToUser>(0))
		{
			var roleItem = _roleRepository.GetByExternalId(role.Uid);
			if (roleItem != null)
			{
				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Find role in db by externalId: {GroupUid} UserId:{UserId}", role.Uid, user.Id);
				toAdd.Add(roleItem.Id);
			}
			else
			{
				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Not found role in db by externalId: {GroupUid} UserId:{UserId}", role.Uid, user.Id);
			}
		}

		var forDelete = existsRoleIds.Except(toAdd);
		var forAdd = toAdd.Except(existsRoleIds);

		foreach (var deleteId in forDelete)
		{
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Delete role {DeleteId} from user {UserId}", deleteId, user.Id);
			_roleRepository.DeleteUserRole(user.Id, deleteId);
		}

		foreach (var addId in forAdd)
		{
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Add role {AddId} from user {UserId}", addId, user.Id);
			_roleRepository.AddUserRole(user.Id, addId);
		}
		var existsCustomerRoles = existsRoles.Where(x => x.Type == RoleType.Customer && x.CustomerId != user.Customer.Id);
		foreach (var customerRole in existsCustomerRoles)
		{
			_roleRepository.DeleteUserRole(user.Id, customerRole.Id);
		}
	}
}
