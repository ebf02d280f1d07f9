/*
 * Syncs read state for a batch of email items from a CommunityServer lookup. Each unread item with
 * a nonzero Id is either marked read, marked read and deleted, or only logged. The choice depends
 * on its age and on the matching CommunityServer record. All collected ids are then handled in one
 * call each, using the folder and owner of the last qualifying item. A MySQL connection failure
 * sets _stopProcessing, after which this instance ignores all further messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using MySql.Data.MySqlClient;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.Emails;

using ServiceContracts = Storage.Server.Contracts;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Handler for import.
	/// </summary>
	public sealed class ImportReadStatusEmailMessageHandler : IMessageHandler<MarkAsReadEmailMessage>
	{
		private readonly ICommunityServerRepository _communityServerRepository;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IUserRepository _userRepository;
		private readonly IEmailFolderService _emailFolderService;
		private readonly IEmailService _emailService;
		private readonly IEmailMessageService _emailMessageService;
		private readonly ILogger _logger;

		/// <summary>
		/// Set only in the MySqlException catch; while it is true, Handle returns early, so nothing
		/// can reset it on this instance.
		/// </summary>
		private bool _stopProcessing;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="communityServerRepository"><see cref="ICommunityServerRepository"/>.</param>
		/// <param name="emailMessageRepository"><see cref="IEmailMessageRepository"/>.</param>
		/// <param name="userRepository"><see cref="IUserRepository"/>.</param>
		/// <param name="emailFolderService"><see cref="IEmailFolderService"/>.</param>
		/// <param name="emailService"><see cref="IEmailService"/>.</param>
		/// <param name="loggerFactory">Factory for create logger.</param>
		/// <param name="emailMessageService">Email messages operations service.</param>
		public ImportReadStatusEmailMessageHandler(
			ICommunityServerRepository communityServerRepository,
			IEmailMessageRepository emailMessageRepository,
			IUserRepository userRepository,
			IEmailFolderService emailFolderService,
			IEmailService emailService,
			ILoggerFactory loggerFactory,
			IEmailMessageService emailMessageService)
		{
			ArgumentNullException.ThrowIfNull(loggerFactory);

			_communityServerRepository = communityServerRepository;
			_emailMessageRepository = emailMessageRepository;
			_userRepository = userRepository;
			_emailFolderService = emailFolderService;
			_emailService = emailService;
			_emailMessageService = emailMessageService;
			_logger = loggerFactory.CreateLogger(nameof(ImportReadStatusEmailMessageHandler));
		}

		/// <summary>
		/// Handler.
		/// </summary>
		/// <param name="message">Entries identifiers to import.</param>
		public void Handle(MarkAsReadEmailMessage message)
		{
			// Checked before the null check, so a stopped handler ignores even a null message.
			if (_stopProcessing)
			{
				_logger.LogWarning("Processing stopped");
				return;
			}

			ArgumentNullException.ThrowIfNull(message);

			if (message.Items == null)
			{
				return;
			}

			try
			{
				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation(
						"Mark as read: {ItemsCount}",
						message.Items.Count);
				}

				var toMarkAsReadIds = new List<long>(message.Items.Count);
				var toDeleteIds = new List<long>(message.Items.Count);

				long folderId = 0;
				long ownerId = 0;

				foreach (var item in message.Items)
				{
					if (item.WasRead == false && item.Id != 0)
					{
						// Overwritten for each qualifying item, so the last one's folder and owner
						// are used for the whole batch.
						folderId = item.FolderId;
						ownerId = item.OwnerId;
						// The lookup runs for every qualifying item, even when the date rule alone
						// decides it. It uses the first To address, or null when To is empty.
						var oldMessage = _communityServerRepository
							.GetEmailMessageInfo(item.To.FirstOrDefault(), item.CsUid, item.CsMd5);
						// An item dated more than two years before now is marked read regardless
						// of the lookup. For example, a date two years and one day ago qualifies.
						// A null Date falls through to the lookup result.
						if (item.Date.HasValue && item.Date <= DateTime.UtcNow.AddYears(-2))
						{
							toMarkAsReadIds.Add(item.Id);
						}
						else if (oldMessage != null)
						{
							// A message removed on the CommunityServer side is both marked read
							// and scheduled for deletion.
							if (oldMessage.IsRemoved == 1)
							{
								toMarkAsReadIds.Add(item.Id);
								toDeleteIds.Add(item.Id);
							}
							else if (oldMessage.Unread == 0)
							{
								if (_logger.IsEnabled(LogLevel.Information))
								{
									_logger.LogInformation(
										"Was changed read state: OwnerId:{EmailMessageOwnerId};FolderId:{EmailMessageFolderId};Id:{EmailMessageId}",
										item.OwnerId,
										item.FolderId,
										item.Id);
								}

								toMarkAsReadIds.Add(item.Id);
							}
							else
							{
								_logger.LogWarning(
									"Email message Was not read OwnerId:{EmailMessageOwnerId}; {EmailMessageCsMd5};{EmailMessageId}",
									item.OwnerId,
									item.CsMd5,
									item.Id);
							}
						}
						else
						{
							_logger.LogWarning("Email message Not found OwnerId:{EmailMessageOwnerId};{EmailMessageCsMd5};{EmailMessageId}",
								item.OwnerId,
								item.CsMd5,
								item.Id);
						}
					}
				}

				// The owner is fetched even when no item qualified, in which case ownerId is still
				// 0.
				var owner = _userRepository.Get(ownerId);
				if (toMarkAsReadIds.FastAny())
				{
					_emailMessageService.MarkAsRead(toMarkAsReadIds.ToArray(), folderId, owner, true);
				}
				if (toDeleteIds.FastAny())
				{
					// Messages already in the owner's Trash folder are filtered out, so DeleteUids
					// gets only uids of messages outside Trash.
					var trash = _emailFolderService.GetEmailFolders(ServiceContracts.Entities.Email.EmailFolderType.Trash, owner).FirstOrDefault();
					var uids = _emailMessageRepository.GetByIds(toDeleteIds, ctx: null)
						.Where(x => x.FolderId != trash.Id)
						.ToList()
						.Select(x => x.Uid).ToList();
					if (uids.FastAny())
					{
						// All uids are deleted against folderId, the folder of the last qualifying
						// item.
						_emailService.DeleteUids(uids, folderId, owner);
					}
				}
			}
			catch (MySqlException mse)
			{
				// The flag becomes true only when the error text reports a failed connection. The
				// exception is rethrown either way, so the caller still sees the failure.
				_stopProcessing = mse.Message.Contains("Unable to connect to any of the specified MySQL");
				_logger.LogError(mse, "{MseMessage}", mse.Message);
				throw;
			}
			catch (Exception e)
			{
				_logger.LogError(e, "{EMessage}", e.Message);
				throw;
			}
		}
	}
}
