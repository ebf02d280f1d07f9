/*
 * Carries email messages from one folder, named by FolderId, together with a message count and an
 * unread count.
 */
using System.Collections.Generic;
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
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Notifications.Entities;

namespace Storage.Server.Services.Emails
{
    public sealed class GetEmailMessageResponse
    {
        public long FolderId { get; set; }
        public List<Storage.Server.Contracts.Entities.Email.EmailMessage> Items { get; set; }
        public int Count { get; set; }
        public int UnreadCount { get; set; }

        /// <summary>
        /// Does nothing, so every property keeps its default and Items is null until a caller
        /// assigns a list.
        /// </summary>
        public GetEmailMessageResponse()
        {
        }
    }
}
