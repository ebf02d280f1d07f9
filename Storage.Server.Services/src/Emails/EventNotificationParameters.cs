/*
 * Supplies fixed string keys naming the original event's address, description, start and end dates
 * and name, as read-only static properties.
 */
using System.Net.Mail;
using Newtonsoft.Json;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Text;
using Storage.Server.Dal.Emails;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal;

namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Key names for the original event values passed to a notification.
    /// </summary>
    public static class EventNotificationParameters
    {
        /// <summary>
        /// Each key is an expression-bodied getter, so callers cannot reassign it and every read
        /// returns the same literal text.
        /// </summary>
        public static string OriginalEventAddress => "originalEventAddress";
        public static string OriginalEventDescription => "originalEventDescription";
        public static string OriginalEventStartDate => "originalEventStartDate";
        public static string OriginalEventEndDate => "originalEventEndDate";
        public static string OriginalEventName => "originalEventName";
    }
}
