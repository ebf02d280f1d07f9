/*
 * Sends one subscription notification to the subscription's owner.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using System;

namespace Storage.Server.Services.EnititiesEventsSubscription
{
	/// <summary>
	/// Отправка уведомлений из задач и эвент-флоу
	/// </summary>
	public interface ISubscriptionNotificationSender
	{
		/// <summary>
		/// Takes both a typed notification with its parameters and a ready email subject and HTML
		/// body, plus the time deliverAt for delivery.
		/// </summary>
		void Send(
			EnititiesEventsSubscriptionModel subscription,
			User owner,
			UserNotificationType notificationType,
			UserNotificationParametersBase notificationParameters,
			string emailSubject,
			string emailHtmlBody,
			DateTime deliverAt);
	}
}
