/*
 * Delivers one subscription notification over each channel whose flag is set on the subscription:
 * an in-app bell entry that is stored and linked to the owner, and an email that is saved as a
 * draft and queued for the given time. Each channel runs in its own try block, so a failure in one
 * does not stop the other. Failures go to the subscription's error journal through
 * LogChannelError; if that write also fails, only the logger records it. The caller supplies ready
 * content: bell parameters, email subject and HTML body.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Emails;
using Storage.Server.Services.EnititiesEventsSubscription;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Отправка уведомлений по подпискам через выбранные каналы с фиксацией ошибок доставки в журнал.
	/// </summary>
	public sealed class SubscriptionNotificationSender : ISubscriptionNotificationSender
	{
		private readonly INotificationRepository _notificationRepository;
		private readonly IEmailDraftsService _emailDraftsService;
		private readonly IEmailMessageOutboxService _emailMessageOutboxService;
		private readonly ISubscribedEntityEventNotificationErrorsRepository _errorsRepository;
		private readonly ILogger _logger;

		/// <param name="notificationRepository">Репозиторий пользовательских уведомлений.</param>
		/// <param name="emailDraftsService">Сервис черновиков писем.</param>
		/// <param name="emailMessageOutboxService">Сервис исходящей почты.</param>
		/// <param name="errorsRepository">Репозиторий ошибок доставки уведомлений подписок.</param>
		/// <param name="loggerFactory">Фабрика логгеров.</param>
		public SubscriptionNotificationSender(
			INotificationRepository notificationRepository,
			IEmailDraftsService emailDraftsService,
			IEmailMessageOutboxService emailMessageOutboxService,
			ISubscribedEntityEventNotificationErrorsRepository errorsRepository,
			ILoggerFactory loggerFactory)
		{
			_notificationRepository = notificationRepository;
			_emailDraftsService = emailDraftsService;
			_emailMessageOutboxService = emailMessageOutboxService;
			_errorsRepository = errorsRepository;
			// The logger is used only when writing to the error journal itself fails.
			_logger = loggerFactory.CreateLogger(GetType());
		}

		/// <inheritdoc />
		public void Send(
			EnititiesEventsSubscriptionModel subscription,
			User owner,
			UserNotificationType notificationType,
			UserNotificationParametersBase notificationParameters,
			string emailSubject,
			string emailHtmlBody,
			DateTime deliverAt)
		{
			// The two checks are independent, so a subscription with both Bell and Email flags
			// gets both; with neither flag set, nothing is sent and nothing is recorded.
			if (subscription.NotificationChannels.HasFlag(NotificationChannels.Bell))
			{
				TrySendBell(subscription, owner, notificationType, notificationParameters, deliverAt);
			}

			if (subscription.NotificationChannels.HasFlag(NotificationChannels.Email))
			{
				TrySendEmail(subscription, owner, emailSubject, emailHtmlBody, deliverAt);
			}
		}

		/// <summary>
		/// Отправляет пользовательский колокольчик, при ошибке записывает её в журнал.
		/// </summary>
		private void TrySendBell(EnititiesEventsSubscriptionModel subscription, User owner, UserNotificationType notificationType,
			UserNotificationParametersBase parameters, DateTime deliverAt)
		{
			try
			{
				// The owner is recorded as the source user and is also the only target linked
				// below. The parameters object is stored as JSON in the notification's Json field.
				var notification = new UserNotificationInfo
				{
					Type = notificationType,
					Source = NotificationSource.System,
					Date = deliverAt,
					SourceUserId = owner.Id,
					SourceUserName = owner.Name,
					Json = JsonConvert.SerializeObject(parameters)
				};

				var notifications = new List<NotificationInfo> { notification };
				_notificationRepository.Save(notifications);

				// Link receives the same list instance that was just saved, so it runs after Save
				// and only for the notification created here.
				_notificationRepository.Link(notifications, new List<UserNotificationTarget>
				{
					new UserNotificationTarget { UserId = owner.Id, ViewSource = NotificationSource.System }
				});
			}
			catch (Exception exception)
			{
				// Only the exception message is kept in the journal; the stack trace is not
				// stored.
				LogChannelError(subscription, NotificationChannels.Bell, exception.Message);
			}
		}

		/// <summary>
		/// Сохраняет письмо-черновик и ставит его в очередь отправки, при ошибке записывает её в журнал.
		/// </summary>
		private void TrySendEmail(EnititiesEventsSubscriptionModel subscription, User owner, string subject, string htmlBody, DateTime deliverAt)
		{
			// An empty or whitespace-only address is recorded as an Email channel error, and no
			// draft is created.
			if (string.IsNullOrWhiteSpace(owner.Email))
			{
				LogChannelError(subscription, NotificationChannels.Email, "У владельца подписки не настроен почтовый ящик.");
				return;
			}

			try
			{
				var message = new EmailMessage
				{
					Subject = subject,
					HtmlBody = htmlBody,
					To = new List<string> { owner.Email }
				};

				// Scheduling uses the Id of the draft returned here, so the draft must be saved
				// before it is queued.
				var savedMessage = _emailDraftsService.SaveDraft(message, owner, true);
				// The draft is queued for deliverAt, the same time used as the bell notification's
				// date.
				_emailMessageOutboxService.ScheduleEmailSent(savedMessage.Id, deliverAt, owner);
			}
			catch (Exception exception)
			{
				LogChannelError(subscription, NotificationChannels.Email, exception.Message);
			}
		}

		/// <summary>
		/// Записывает ошибку доставки в журнал подписки. Сбой самой записи только логируется.
		/// </summary>
		private void LogChannelError(EnititiesEventsSubscriptionModel subscription, NotificationChannels channel, string message)
		{
			try
			{
				// CreatedAt is the current UTC time when the error is written, not the requested
				// delivery time.
				_errorsRepository.AddNotificationError(new SubscribedEntityEventNotificationErrorsModel
				{
					SubscribedEntityEventId = subscription.Id,
					NotificationChannel = channel,
					ErrorMessage = message,
					CreatedAt = DateTime.UtcNow
				});
			}
			catch (Exception exception)
			{
				// This catch keeps a journal failure from leaving Send, so it does not reach the
				// caller.
				_logger.LogError(exception, "Не удалось записать ошибку отправки уведомления для подписки {SubscriptionId}.", subscription.Id);
			}
		}
	}
}
