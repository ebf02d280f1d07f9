/*
 * Bundles a data-layer UserEmail record and a contract-level user with two flags, IsLink and
 * SkipExists, for a save operation.
 */
using System.Net.Mail;
using Newtonsoft.Json;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Text;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Models;
using Storage.Server.Dal.Log;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal;
using Storage.Server.Services.Converters;
using Storage.Server.Services.Settings;
using Storage.Server.Dal.Folders;
using Storage.Server.Dal.Contacts;

namespace Storage.Server.Services.Emails
{
    public sealed class SaveEmailRequest
    {
        /// <summary>
        /// Holds the data-layer entity itself rather than a contract model, so this request carries
        /// the storage shape directly.
        /// </summary>
        public Storage.Server.Dal.Emails.UserEmail Email { get; set; }
        public Storage.Server.Contracts.Models.User User { get; set; }
        public bool IsLink { get; set; }
        public bool SkipExists { get; set; }
    }
}
