/*
 * Builds notification emails about activity on a project task and queues them for sending through
 * the email outbox. Notify finds the sending mailbox for the actor's customer and maps the
 * activity type to a template type. It then picks the recipients, loads those who have an email,
 * and reads the activity's attachments into memory once. For each recipient, GetSendEmailMessage
 * fills the subject and HTML templates in the recipient's culture. A mentioned comment reader gets
 * the mention template, falling back to the activity's own template. Each result becomes a
 * MimeMessage with its own copy of the attachments, and errors after the argument checks are
 * logged, not thrown.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;
using System.Collections;
using System.Net;
using System.Text.Json;
using MimeKit;

namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Stateless apart from its injected services, so one instance can serve many Notify calls; nothing
/// is cached between calls.
/// </summary>
public sealed class ProjectNotificationsService : IProjectNotificationsService
{
    /// <summary>
    /// Name of the change item holding the performer list of an AssignTask activity; matched with
    /// ordinal comparison, so the case must match exactly.
    /// </summary>
    private const string PerformersFieldName = "Performers";
    private const string ProjectAddCommentNotificationType = "ProjectAddComment";
    private const string ProjectAssignTaskNotificationType = "ProjectAssignTask";
    /// <summary>
    /// Template type used instead of the activity's own type for a recipient who is mentioned in a
    /// comment or a changed comment.
    /// </summary>
    private const string ProjectTaskMentionNotificationType = "ProjectTaskMention";
    #region dependency

    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IUserService _userService;
    private readonly ICustomersService _customersService;
    private readonly IFileService _fileService;
    private readonly IProjectAttachmentRepository _attachmentRepository;
    private readonly IEmailMessageOutboxService _emailService;
    private readonly ILogger _logger;

    /// <summary>
    /// Carries everything needed to render one recipient's message. Sender is the mailbox returned
    /// by GetSendUser. When ProjectAttachments is null, GetSendEmailMessage loads the task's
    /// attachments itself, which is the case for every call made from Notify.
    /// </summary>
    private sealed class ProjectEmailMessageContext
    {
        public string Type { get; init; } = null!;
        public string Value { get; init; } = null!;
        public ProjectTask Task { get; init; } = null!;
        public User Actor { get; init; } = null!;
        public User Recipient { get; init; } = null!;
        public Dal.Emails.Entities.UserEmail Sender { get; init; } = null!;
        public string? Changes { get; init; }
        public List<ProjectAttachment>? ProjectAttachments { get; init; }
    }

    public ProjectNotificationsService(IEmailNotifyService emailNotifyService,
        IUserService userService,
        ILoggerFactory loggerFactory,
        IFileService fileService,
        IProjectAttachmentRepository attachmentRepository,
        IMessageSettingsService messageSettingsService,
        IEmailMessageOutboxService emailService,
        ICustomersService customersService)
    {
        _messageSettingsService = messageSettingsService;
        _userService = userService;
        _fileService = fileService;
        _attachmentRepository = attachmentRepository;
        _emailService = emailService;
        _logger = loggerFactory.CreateLogger<ProjectNotificationsService>();
        _emailNotifyService = emailNotifyService;
        _customersService = customersService;
    }

    #endregion

    #region private methods

    /// <summary>
    /// Returns an empty list or a list with one message. The empty result on a null task or a
    /// missing template is what lets Notify try the fallback template for mentions.
    /// </summary>
    private List<EmailMessage> GetSendEmailMessage(ProjectEmailMessageContext context)
    {
        // Logs Actor.Id here, so Actor must be set even when Task is missing.
        if (context.Task == null)
        {
            _logger.LogError(
                "Task can not be null type:{Type};value:{Value};user.Id:{UserId}",
                context.Type, context.Value, context.Actor.Id);

            return new List<EmailMessage>();
        }

        // These are attachments of the task itself (entity type ProjectTask), not of the activity;
        // they only supply a file name and a download link for the body, while Notify attaches the
        // activity's files.
        var projectAttachments = context.ProjectAttachments ?? _attachmentRepository.GetByEntity(
            new List<long> { context.Task.Id }, EntityTypes.ProjectTask);

        var changes = context.Changes ?? string.Empty;
        // Value is encoded here because it is later inserted into the HTML without further
        // encoding.
        var value = EncodeText(context.Value);
        var folderId = context.Task.ProjectId;
        var name = context.Task.Title;
        var result = new List<EmailMessage>();
        var from = new EmailMessageAddress(context.Sender.Email)
        {
            Name = context.Sender.Name
        };
        // The customer lookup is passed as a delegate, so it runs only if ResolveCulture invokes
        // it; the null-conditional calls turn a missing service or customer into a null culture.
        var recipientCulture = context.Recipient.Culture.ResolveCulture(
            () => _customersService?.GetById(context.Recipient.CustomerId)?.Culture);
        // The same base address builds the task link and any attachment link, for example base P,
        // folder 7 and task 42 give P/folders/7?task=42.
        var projectsUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
        var url = projectsUrl;
        url += $"/folders/{folderId}?task={context.Task.Id}";
        // Keys are built from the template type, for example ProjectAddComment gives
        // Notification.ProjectAddComment.Subject and Notification.ProjectAddComment.Html.
        var templateSubjectKey = "Notification." + context.Type + ".Subject";
        var templateHtmlKey = "Notification." + context.Type + ".Html";
        var subject = _messageSettingsService.GetDefault(templateSubjectKey, string.Empty, recipientCulture);
        var html = _messageSettingsService.GetDefault(templateHtmlKey, string.Empty, recipientCulture);
        // A blank subject or body in the resolved culture means no message is sent for this type;
        // the empty result is returned so Notify can fall back.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(html))
        {
            _logger.LogError(
                "Email template Notification.{Type} is not found or empty (culture:{Culture}); notification is not sent",
                context.Type, recipientCulture);

            return result;
        }

        var attachment = string.Empty;
        // When the task has attachments, the newest one (highest Id) fills {{attachment}}, and its
        // download link stands in {{value}} only for an activity without text, so a comment or
        // status text is kept.
        if (projectAttachments != null && projectAttachments.FastAny())
        {
            // The attachment with the highest Id counts as the newest; the null check guards the
            // MaxBy result.
            var projectAttachment = projectAttachments.MaxBy(x => x.Id);
            if (projectAttachment != null)
            {
                attachment = projectAttachment.Name;
                if (string.IsNullOrEmpty(value))
                {
                    // The file name is encoded inside the link text, and the link itself is not
                    // encoded again when it is put into {{value}}.
                    value = $"<a href=\"{projectsUrl}/api/v1/Project/Attachment?id={projectAttachment.Id}\">{EncodeText(attachment)}</a>";
                }
            }
        }

        // Each placeholder is replaced everywhere it occurs; values that already hold HTML, such
        // as value, url and the logo, go in as they are, while plain texts are encoded.
        html = html.Replace("{{logo}}", EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService));
        var userName = context.Actor.Contact.GetFullName();
        html = html.Replace("{{username}}", EncodeText(userName));
        html = html.Replace("{{name}}", EncodeText(name));
        html = html.Replace("{{url}}", url);
        html = html.Replace("{{value}}", value);
        html = html.Replace("{{fields}}", EncodeText(changes));
        html = html.Replace("{{attachment}}", EncodeText(attachment));
        // The date is the UTC send date, not the activity's time, in year-month-day form.
        html = html.Replace("{{date}}", DateTime.UtcNow.ToString("yyyy-MM-dd"));
        // The subject is plain text rather than HTML, so names are inserted without HTML encoding.
        subject = subject.Replace("{{username}}", userName);
        subject = subject.Replace("{{name}}", name);
        subject = subject.Replace("{{attachment}}", attachment);
        var email = new EmailMessage
        {
            Subject = subject,
            HtmlBody = html,
            From = from
        };
        result.Add(email);
        return result;
    }

    /// <summary>
    /// Decoding first keeps already encoded text from being encoded twice, for example "&amp;amp;"
    /// and "&amp;" both become "&amp;amp;"; null becomes an empty string.
    /// </summary>
    private static string EncodeText(string? value)
    {
        return WebUtility.HtmlEncode(WebUtility.HtmlDecode(value ?? string.Empty));
    }

    /// <summary>
    /// Turns a change-item value into user ids: a single scalar id, a JSON array or any other
    /// non-string collection. Items that cannot be read as an id are skipped, so a JSON array [5,
    /// "6", "x"] gives [5, 6]; other shapes give an empty list.
    /// </summary>
    private static List<long> GetUserIds(object? value)
    {
        if (value == null)
        {
            return new List<long>(0);
        }

        // Scalars are tried first, so a numeric string "12" gives [12], and a JSON number is
        // handled here before the array check.
        if (TryGetUserId(value, out var userId))
        {
            return new List<long>(1) { userId };
        }

        if (value is JsonElement element)
        {
            // A JSON object, null or a non-numeric JSON string yields no ids.
            if (element.ValueKind != JsonValueKind.Array)
            {
                return new List<long>(0);
            }

            var result = new List<long>();
            foreach (var item in element.EnumerateArray())
            {
                if (TryGetUserId(item, out var itemUserId))
                {
                    result.Add(itemUserId);
                }
            }

            return result;
        }

        // Strings are excluded so an unparseable string is not walked character by character; this
        // branch also covers lists of longs and Newtonsoft arrays whose items are JValue.
        if (value is IEnumerable enumerable && value is not string)
        {
            var result = new List<long>();
            foreach (var item in enumerable)
            {
                if (TryGetUserId(item, out var itemUserId))
                {
                    result.Add(itemUserId);
                }
            }

            return result;
        }

        return new List<long>(0);
    }

    /// <summary>
    /// Only comment and comment-change activities can send the mention template; a mention id on
    /// any other activity type does not change the template.
    /// </summary>
    private static bool IsMentionRecipient(ProjectTaskActivity projectTaskActivity, long userId)
    {
        return (projectTaskActivity.Type == ProjectTaskActivityType.Comment ||
                projectTaskActivity.Type == ProjectTaskActivityType.CommentChanged) &&
               projectTaskActivity.MentionIds.FastAny(x => x == userId);
    }

    /// <summary>
    /// Accepts long, int, numeric strings, Newtonsoft JValue and System.Text.Json elements;
    /// anything else reports false with userId set to 0.
    /// </summary>
    private static bool TryGetUserId(object value, out long userId)
    {
        switch (value)
        {
            case long id:
                userId = id;
                return true;
            case int id:
                userId = id;
                return true;
            case string id:
                return long.TryParse(id, out userId);
            case JValue jValue:
                // The JValue is read through its text form, so both numeric and numeric-string
                // tokens parse.
                return long.TryParse(jValue.ToString(), out userId);
            case JsonElement jsonElement:
                return TryGetUserId(jsonElement, out userId);
            default:
                userId = 0;
                return false;
        }
    }

    /// <summary>
    /// A JSON number must be an integer that fits in Int64; a fraction or a larger value fails.
    /// </summary>
    private static bool TryGetUserId(JsonElement value, out long userId)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                return value.TryGetInt64(out userId);
            case JsonValueKind.String:
                return long.TryParse(value.GetString(), out userId);
            default:
                userId = 0;
                return false;
        }
    }

    #endregion

    /// <summary>
    /// The null checks run before the try block, so missing arguments throw to the caller, while
    /// later failures are only logged.
    /// </summary>
    public void Notify(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(projectTaskActivity);
        ArgumentNullException.ThrowIfNull(user);

        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Start Notification task.Id:{TaskId}; user.Id:{UserId}; type:{ProjectTaskActivityType}",
                    task.Id, user.Id, projectTaskActivity.Type);
            }

            // The sending mailbox is configured per customer of the acting user; without one
            // nothing is sent for this activity.
            var notificationUser = _emailNotifyService.GetSendUser(user.CustomerId);
            if (notificationUser == null)
            {
                _logger.LogWarning("Notification is not setup {UserCustomerId}", user.CustomerId);

                return;
            }

            // Activity types not listed below leave type empty, and then no message is built for
            // any recipient.
            var type = string.Empty;
            var changes = string.Empty;
            switch (projectTaskActivity.Type)
            {
                case ProjectTaskActivityType.ChangeStatus:
                    type = "ProjectChangedStatus";
                    break;
                case ProjectTaskActivityType.AddTask:
                    type = "ProjectAddNewTask";
                    break;
                case ProjectTaskActivityType.AssignTask:
                    type = ProjectAssignTaskNotificationType;
                    break;
                // Each changed field becomes one "old->new" line with "Empty" for a null side, and
                // items null on both sides are skipped, for example Open and null give
                // "Open->Empty".
                case ProjectTaskActivityType.ChangeTask:
                    var sb = new System.Text.StringBuilder();
                    if (projectTaskActivity.ChangeItems != null)
                    {
                        foreach (var item in projectTaskActivity.ChangeItems)
                        {
                            if (item.NewValue != null || item.OldValue != null)
                            {
                                sb.AppendLine($"{item.OldValue ?? "Empty"}->{item.NewValue ?? "Empty"}");
                            }
                        }
                    }
                    type = "ProjectChangedTask";
                    changes = sb.ToString();
                    break;
                case ProjectTaskActivityType.Comment:
                    type = ProjectAddCommentNotificationType;
                    break;
                case ProjectTaskActivityType.CommentChanged:
                    type = "ProjectChangedComment";
                    break;
                case ProjectTaskActivityType.UploadAttachments:
                    type = "ProjectUploadAttachment";
                    break;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Notification task.Id:{TaskId}; user.Id:{UserId}; type:{ProjectTaskActivityType}; notificationType:{NotificationType}; HasAttachments:{HasAttachments}",
                    task.Id, user.Id, projectTaskActivity.Type, type, projectTaskActivity.HasAttachments);
            }

            var sendUserIds = new List<long>();
            // On assignment only newly added performers are told, without the actor, for example
            // old [1, 2], new [2, 3, 4] and actor 4 give [3].
            if (projectTaskActivity.Type == ProjectTaskActivityType.AssignTask)
            {
                if (projectTaskActivity.ChangeItems.FastAny())
                {
                    var changeItem = projectTaskActivity.ChangeItems.FirstOrDefault(x =>
                        string.Equals(x.FieldName, PerformersFieldName, StringComparison.Ordinal));

                    if (changeItem != null)
                    {
                        var oldValue = GetUserIds(changeItem.OldValue);
                        var newValue = GetUserIds(changeItem.NewValue)
                            .Except(oldValue)
                            .Where(x => x != user.Id)
                            .ToList();

                        if (newValue.FastAny())
                        {
                            sendUserIds.AddRange(newValue);
                        }
                    }
                }
            }
            else
            {
                // For other activities the performers and the author are told, except the actor;
                // mentioned users are added without excluding the actor.
                if (task.Performers.FastAny())
                {
                    sendUserIds.AddRange(task.Performers.Where(x => x.UserId != user.Id).Select(x => x.UserId));
                }

                if (task.AuthorId != user.Id)
                {
                    sendUserIds.Add(task.AuthorId);
                }

                if (projectTaskActivity.MentionIds.FastAny())
                {
                    sendUserIds.AddRange(projectTaskActivity.MentionIds);
                }
            }

            var users = new Dictionary<long, User>();
            if (sendUserIds.FastAny())
            {
                // Duplicates are removed so a user who is both performer and mentioned gets one
                // email.
                sendUserIds = sendUserIds.Distinct().ToList();
                foreach (var id in sendUserIds)
                {
                    // Users not found or without an email address are skipped, so they get no
                    // message.
                    var u = _userService.Get(id, false);
                    if (u != null && !string.IsNullOrWhiteSpace(u.Email))
                    {
                        users[id] = u;
                    }
                }
            }

            // The activity's own files are read once and buffered in memory so every recipient's
            // message can reuse them.
            var attachments = _attachmentRepository.GetByEntity(
                new List<long> { projectTaskActivity.Id }, EntityTypes.ProjectTaskActivity);
            List<EmailMessageAttachment>? emailAttachments = null;
            emailAttachments = new List<EmailMessageAttachment>();
            foreach (var att in attachments)
            {
                var memory = new MemoryStream();
                using (var stream = _fileService.GetStream(att.FileId))
                {
                    // The source stream is rewound before copying and the buffer after, so a
                    // stream left at its end still copies fully.
                    stream.Position = 0;
                    stream.CopyTo(memory);
                    memory.Position = 0;
                    emailAttachments.Add(new EmailMessageAttachment
                    {
                        FileId = att.FileId,
                        OwnerId = user.Id,
                        Size = att.Size,
                        ContentType = att.MimeType,
                        MimeType = att.MimeType,
                        FileName = att.Name,
                        Stream = memory
                    });
                }
            }

            if (users.FastAny())
            {
                foreach (var recipient in users)
                {
                    // The template is chosen per recipient, so in one comment mentioned users and
                    // other users can get different emails.
                    var notificationType = IsMentionRecipient(projectTaskActivity, recipient.Key)
                        ? ProjectTaskMentionNotificationType
                        : type;
                    var messages = string.IsNullOrWhiteSpace(notificationType)
                        ? new List<EmailMessage>(0)
                        : GetSendEmailMessage(new ProjectEmailMessageContext
                        {
                            Type = notificationType,
                            Value = projectTaskActivity.Description,
                            Task = task,
                            Actor = user,
                            Recipient = recipient.Value,
                            Sender = notificationUser,
                            Changes = changes
                        });
                    // When the mention template is missing or empty, the mentioned user still gets
                    // the ordinary comment email.
                    if (messages.Count == 0 && notificationType == ProjectTaskMentionNotificationType &&
                        !string.IsNullOrWhiteSpace(type))
                    {
                        messages = GetSendEmailMessage(new ProjectEmailMessageContext
                        {
                            Type = type,
                            Value = projectTaskActivity.Description,
                            Task = task,
                            Actor = user,
                            Recipient = recipient.Value,
                            Sender = notificationUser,
                            Changes = changes
                        });
                    }

                    foreach (var emailMessage in messages)
                    {
                        // Every message gets its own new MemoryStream copied from each buffer, so
                        // one message's attachment parts do not share a stream with another
                        // message's.
                        using var msg = new MimeMessage();
                        msg.Subject = emailMessage.Subject;
                        msg.From.Add(new MailboxAddress(emailMessage.From.Name, emailMessage.From.Address));
                        msg.To.Add(new MailboxAddress(recipient.Value.Contact.GetFullName(), recipient.Value.Email));
                        var builder = new BodyBuilder();
                        builder.HtmlBody = emailMessage.HtmlBody;
                        foreach (var attachment in emailAttachments)
                        {
                            var attach = new MimePart
                            {
                                FileName = attachment.FileName,
                                IsAttachment = true,
                                Content = new MimeContent(new MemoryStream(((MemoryStream)attachment.Stream).ToArray()), ContentEncoding.Default)
                            };
                            builder.Attachments.Add(attach);
                        }

                        msg.Body = builder.ToMessageBody();
                        // The queued send is tied to the sender mailbox and the acting user's
                        // customer and marked as a notification.
                        _emailService.EnqueueSmtpSend(msg, new EnqueueSmtpSendRequest
                        {
                            EmailId = notificationUser.Id,
                            CustomerId = user.CustomerId,
                            Type = EmailMessageSendType.Notify
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends the run: recipients after the failing one get nothing and the
            // caller is not told.
            _logger.LogError(ex, "{EMessage}", ex.Message);
        }
    }
}
