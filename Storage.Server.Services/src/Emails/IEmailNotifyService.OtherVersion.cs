/*
 * Declares account and event notification mail: confirmation send and resend, password reset by
 * mail or as a link string, event notifications returning a status, the sender mailbox for a
 * customer, and calendar counter mail that takes a proposer Contact and the caller's
 * ISessionContext.
 */
using Storage.Server.Services.Events.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Services.Emails;

public interface IEmailNotifyService
{
    bool SendEmailConfirmation(User user);
    bool ReSendEmailConfirmation(long userId);
    string ResetPasswordByUser(User user, string additionalEmail);
    string GetResetPasswordByUserLink(User user);
    EventNotificationStatus SendEventNotification(EventNotification notification, User user);
    UserEmail GetSendUser(int customerId);
    void SendCalendarEventCounter(EventDetail eventDetail, Contact proposer, CounterInvitationRequest request, ISessionContext dbContext);
}
