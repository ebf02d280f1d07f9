/*
 * Routes every email-server integration operation to either the SSH or the API implementation,
 * chosen on each call from the settings stored for the email server. Most public methods
 * null-check their key argument, resolve the implementation through GetCurrent and forward all
 * arguments unchanged, returning its result. GetCurrent resolves in a chain: a mailbox gives its
 * server id, the id gives the repository record, and the record's JSON gives the settings that
 * pick the implementation. Nothing is cached, so each call reads the server record and
 * deserializes its JSON again, and a settings change takes effect on the next call.
 * SaveApiAuth20Settings bypasses this routing and always uses the API implementation.
 */
using Newtonsoft.Json;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using EmailExistsStatus = Storage.Server.Services.Emails.EmailExistsStatus;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Emails
{
	/// <inheritdoc />
	public sealed class EmailServerIntegrationService : IEmailServerIntegrationService
	{
		private readonly ISshEmailServerIntegrationService _sshEmailServerIntegrationService;
		private readonly IEmailServerRepository _emailServerRepository;
		private readonly IApiEmailServerIntegrationService _apiEmailServerIntegrationService;

		/// <inheritdoc />
		public EmailServerIntegrationService(
			ISshEmailServerIntegrationService sshEmailServerIntegrationService,
			IEmailServerRepository emailServerRepository,
			IApiEmailServerIntegrationService apiEmailServerIntegrationService)
		{
			_sshEmailServerIntegrationService = sshEmailServerIntegrationService;
			_emailServerRepository = emailServerRepository;
			_apiEmailServerIntegrationService = apiEmailServerIntegrationService;
		}

		/// <summary>
		/// Возвращает текущий сервис (то, что нужно в данный момент)
		/// </summary>
		/// <param name="email"></param>
		/// <returns></returns>
		private IEmailServerIntegrationService GetCurrent(UserEmail email)
		{
			// The mailbox must come with its EmailServer loaded, since only its Id is used for
			// routing.
			var id = email.EmailServer.Id;
			return GetCurrent(id);
		}

		/// <summary>
		/// Возвращает текущий сервис (то, что нужно в данный момент)
		/// </summary>
		/// <param name="emailServerId"></param>
		/// <returns></returns>
		private IEmailServerIntegrationService GetCurrent(long emailServerId)
		{
			// The server record is read on every call; the settings are not kept between calls.
			var emailServer = _emailServerRepository.Get(emailServerId);
			// A null or empty Json routes to SSH without any deserialization.
			if (string.IsNullOrEmpty(emailServer.Json))
			{
				//дефолтный SSH
				return _sshEmailServerIntegrationService;
			}

			var info = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);

			return GetCurrent(info);
		}

		/// <summary>
		/// Возвращает текущий сервис (то, что нужно в данный момент)
		/// </summary>
		/// <param name="info"></param>
		/// <returns></returns>
		private IEmailServerIntegrationService GetCurrent(EmailServerIntegrationSettings info)
		{
			// An explicit Ssh or Api type decides the implementation directly, whatever sections
			// the settings contain.
			switch (info.Type)
			{
				case EmailServerIntegrationType.Ssh:
					return _sshEmailServerIntegrationService;
				case EmailServerIntegrationType.Api:
					return _apiEmailServerIntegrationService;
			}

			// Any other type value falls through here, and a present Api section then selects the
			// API implementation.
			if (info?.Api != null)
				return _apiEmailServerIntegrationService;
			// A present Ssh section, or no section at all, leaves SSH as the implementation, so
			// SSH is the result in every case not matched above.
			if (info?.Ssh != null)
			{
				//потому что прежде чем вносить параметры, надо сначала проверить доступность сервера, а сервер работает по API
				return _sshEmailServerIntegrationService;
			}

			return _sshEmailServerIntegrationService;
		}

		/// <inheritdoc />
		public void CheckIntegration(EmailServerIntegrationSettings item)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));

			//здесь везде дефолтные, поэтому так
			var current = GetCurrent(item);
			current.CheckIntegration(item);
		}

		/// <inheritdoc />
		public bool AddEmailCheckExists(string email, string password, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			// Mailbox operations are routed by the server of the given mailbox, and the mailbox is
			// passed on to the chosen implementation as well.
			var service = GetCurrent(userEmail);
			return service.AddEmailCheckExists(email, password, userEmail);
		}

		/// <inheritdoc />
		public bool AddEmail(string email, string password, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.AddEmail(email, password, userEmail);
		}

		/// <inheritdoc />
		public bool RemoveEmail(string email, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.RemoveEmail(email, userEmail);
		}

		/// <inheritdoc />
		public bool ChangePassword(string password, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.ChangePassword(password, userEmail);
		}

		/// <inheritdoc />
		public bool ChangeEmail(string email, string newEmail, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.ChangeEmail(email, newEmail, userEmail);
		}

		/// <inheritdoc />
		public bool CreateAlias(string alias, string email, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.CreateAlias(alias, email, userEmail);
		}

		/// <inheritdoc />
		public bool ChangeAlias(string alias, string newAlias, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.ChangeAlias(alias, newAlias, userEmail);
		}

		/// <inheritdoc />
		public bool DeleteAlias(string alias, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.DeleteAlias(alias, userEmail);
		}

		/// <inheritdoc />
		public bool HasIntegrationSetup(UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.HasIntegrationSetup(userEmail);
		}

		/// <inheritdoc />
		public bool HasIntegrationSetup(EmailServer server)
		{
			ArgumentNullException.ThrowIfNull(server, nameof(server));

			//здесь везде дефолтные, поэтому так
			var service = GetCurrent(server.Id);
			return service.HasIntegrationSetup(server);
		}

		/// <inheritdoc />
		public EmailServerIntegrationType GetIntegrationType(UserEmail email)
		{
			ArgumentNullException.ThrowIfNull(email, nameof(email));

			var service = GetCurrent(email);
			// A null implementation is reported as the None integration type.
			return service?.GetIntegrationType(email) ?? EmailServerIntegrationType.None;
		}

		/// <inheritdoc />
		public IEnumerable<string> GetAllDomains(int count, int offset, string query, long serverId, int customerId)
		{
			// Domains are listed by server id alone, without a mailbox, and the id is also passed
			// on to the chosen implementation.
			var service = GetCurrent(serverId);
			return service.GetAllDomains(count, offset, query, serverId, customerId);
		}

		/// <inheritdoc />
		public IEnumerable<string> CreateDomain(string domain, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.CreateDomain(domain, userEmail);
		}

		/// <inheritdoc />
		public bool DeleteDomain(string domain, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.DeleteDomain(domain, userEmail);
		}

		/// <inheritdoc />
		public bool TryGetMXRecords(string domain, UserEmail user, out List<string> records)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			var service = GetCurrent(user);
			// The out list is filled by whichever implementation is chosen.
			return service.TryGetMXRecords(domain, user, out records);
		}

		/// <inheritdoc />
		public EmailExistsStatus CheckEmailExists(UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.CheckEmailExists(userEmail);
		}

		/// <inheritdoc />
		public void AddGroup(string groupEmail, List<string> userEmails, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			service.AddGroup(groupEmail, userEmails, userEmail);
		}

		/// <inheritdoc />
		public void DeleteFromGroup(string groupEmail, List<string> userEmails, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			service.DeleteFromGroup(groupEmail, userEmails, userEmail);
		}

		/// <inheritdoc />
		public void SaveLdapSettings(LdapSettingsModel settings, UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			service.SaveLdapSettings(settings, userEmail);
		}

		/// <inheritdoc />
		public List<string> GetCanonicalNames(UserEmail userEmail)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			return service.GetCanonicalNames(userEmail);
		}

		/// <inheritdoc />
		public void AddCanonicalName(UserEmail userEmail, string canonicalName)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			service.AddCanonicalName(userEmail, canonicalName);
		}

		/// <inheritdoc />
		public void DeleteCanonicalName(UserEmail userEmail, string canonicalName)
		{
			ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

			var service = GetCurrent(userEmail);
			service.DeleteCanonicalName(userEmail, canonicalName);
		}

		/// <inheritdoc />
		public ApiAuth20Settings SaveApiAuth20Settings(SaveAuthClientRequest saveAuthClientRequest)
		{
			ArgumentNullException.ThrowIfNull(saveAuthClientRequest, nameof(saveAuthClientRequest));

			//тут насчёт EmailServer не актуально, поэтому так
			return _apiEmailServerIntegrationService.SaveApiAuth20Settings(saveAuthClientRequest);
		}

		/// <inheritdoc />
		public bool CheckPassword(UserEmail userEmail, string password)
		{
			// Routing works as for the other mailbox operations, and the chosen implementation's
			// answer is returned unchanged.
			var service = GetCurrent(userEmail);
			return service.CheckPassword(userEmail, password);
		}
	}
}
