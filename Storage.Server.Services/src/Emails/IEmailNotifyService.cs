/*
 * Sends account mail such as email confirmation, password resets, imported user credentials, event
 * notifications and calendar event counters, and finds the sending mailbox for a customer.
 * Imported credentials go in two steps: SaveImportedUserCredentials returns ids, and
 * PublishImportedUserCredentials takes a collection of such ids.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailNotifyService
{
    bool SendEmailConfirmation(User user);
    bool ReSendEmailConfirmation(long userId);
    string ResetPasswordByUser(User user, string additionalEmail);
    void SendImportedUserCredentials(User user, string login, string generatedPassword, string portalName);
    IReadOnlyCollection<long> SaveImportedUserCredentials(IReadOnlyCollection<ImportedUserCredentials> credentials);
    void PublishImportedUserCredentials(IReadOnlyCollection<long> outboxIds);
    string GetResetPasswordByUserLink(User user);
    /// <summary>
    /// Returns a status value rather than a bool.
    /// </summary>
    EventNotificationStatus SendEventNotification(EventNotification notification, User user);
    UserEmail GetSendUser(int customerId);
    void SendCalendarEventCounter(EventDetail eventDetail, Contracts.Entities.Contact proposer, Services.Events.Entities.CounterInvitationRequest request, ISessionContext dbContext);
}
