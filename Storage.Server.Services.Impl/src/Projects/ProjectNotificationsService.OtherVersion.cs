/*
 * Sends email notifications about activity on a project task. Notify maps the activity type to a
 * notification type and collects recipients: newly added performers for an assignment, otherwise
 * the task's performers, its author and any mentioned users. It loads the activity's attachments
 * into memory once and asks GetSendEmailMessage to fill subject and HTML templates from message
 * settings for each recipient. Each result is wrapped in a MimeMessage with copies of the
 * attachments and queued for SMTP sending. Null arguments throw; any later failure is logged and
 * not rethrown.
 */
using System.Collections;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MimeKit;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectNotificationsService : IProjectNotificationsService
{
    /// <summary>
    /// Matched ordinally against change item field names to find the performers change of an
    /// assignment activity.
    /// </summary>
    private const string PerformersFieldName = "Performers";
    /// <summary>
    /// These type names become part of template keys such as
    /// "Notification.ProjectAddComment.Subject"; the mention type replaces the activity's own type
    /// per recipient.
    /// </summary>
    private const string ProjectAddCommentNotificationType = "ProjectAddComment";
    private const string ProjectAssignTaskNotificationType = "ProjectAssignTask";
    private const string ProjectTaskMentionNotificationType = "ProjectTaskMention";

    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IUserService _userService;
    private readonly IFileService _fileService;
    private readonly IProjectAttachmentRepository _attachmentRepository;
    private readonly IEmailMessageOutboxService _emailService;
    private readonly ILogger _logger;

    public ProjectNotificationsService(
        IEmailNotifyService emailNotifyService,
        IUserService userService,
        ILoggerFactory loggerFactory,
        IFileService fileService,
        IProjectAttachmentRepository attachmentRepository,
        IMessageSettingsService messageSettingsService, IEmailMessageOutboxService emailService)
    {
        _messageSettingsService = messageSettingsService;

        _userService = userService;
        _fileService = fileService;
        _attachmentRepository = attachmentRepository;
        _emailService = emailService;
        _logger = loggerFactory.CreateLogger<ProjectNotificationsService>();

        _emailNotifyService = emailNotifyService;
    }

    /// <summary>
    /// Builds the message for one recipient as a single-item list, or an empty list when the task
    /// is missing. Subject and body come from templates keyed by context.Type and the recipient
    /// culture, with placeholders filled from the task, the actor, the activity text, the change
    /// summary and the newest task attachment.
    /// </summary>
    private List<EmailMessage> GetSendEmailMessage(ProjectEmailMessageContext context)
    {
        if (context.Task == null)
        {
            _logger.LogError("Task can not be null type:{Type};value:{Value};user.Id:{UserId}", context.Type,
                context.Value, context.Actor.Id);
            return new List<EmailMessage>();
        }

        // Notify never sets ProjectAttachments, so from there the task's attachments are always
        // read from the repository by task id.
        var projectAttachments =
            context.ProjectAttachments ??
            _attachmentRepository.GetByEntity([context.Task.Id], EntityTypes.ProjectTask);
        List<EmailMessage> messages = [];
        // The activity text is encoded here because {{value}} is later inserted into the body
        // without further encoding, unlike the other body placeholders.
        var value = WebUtility.HtmlEncode(context.Value ?? string.Empty);
        var name = context.Task.Title;

        var sender = new EmailMessageAddress(context.Sender.Email) { Name = context.Sender.Name };

        // The culture stays empty when the recipient has none or it is "ru" in any letter case;
        // otherwise it is passed through ToLowerInvariantLocal and used for the template lookups
        // below.
        var cult = string.Empty;

        if (!string.IsNullOrWhiteSpace(context.Recipient.Culture) &&
            !string.Equals(context.Recipient.Culture, "ru", StringComparison.InvariantCultureIgnoreCase))
            cult = context.Recipient.Culture.ToLowerInvariantLocal();


        // The task link is the projects base URL plus folder and task ids; for project 5 and task
        // 42 it ends in "/folders/5?task=42". If the setting is null, the += yields just the
        // relative part.
        var projectUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl,
            MessageKeys.ProjectsDefault, defaultValue: null);
        var url = projectUrl;
        url += $"/folders/{context.Task.ProjectId}?task={context.Task.Id}";

        // For type "ProjectChangedStatus" the keys are "Notification.ProjectChangedStatus.Subject"
        // and ".Html", falling back to an empty template.
        var subject = _messageSettingsService.GetDefault("Notification." + context.Type + ".Subject",
            string.Empty, cult
        );
        var body = _messageSettingsService.GetDefault("Notification." + context.Type + ".Html",
            string.Empty, cult
        );
        var attachmentName = string.Empty;
        if (projectAttachments != null && projectAttachments.FastAny())
        {
            // The attachment with the highest Id is taken as the latest one, and its name fills
            // {{attachment}}.
            var lastPA = projectAttachments.MaxBy(x => x.Id);
            if (lastPA != null)
            {
                attachmentName = lastPA.Name;
                // The link stands in for the text only when the activity has none, so a comment or
                // status text is kept.
                if (string.IsNullOrEmpty(value))
                    value = $"<a href=\"{projectUrl}/api/v1/Project/Attachment?id={lastPA.Id}\">{WebUtility.HtmlEncode(attachmentName)}</a>";
            }
        }


        // {{url}} and {{value}} go in as they are, since they may hold markup or a link; every
        // other body value is HTML-encoded.
        body = body.Replace("{{logo}}", EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService));
        var userFullName = context.Actor.Contact.GetFullName();
        body = body.Replace("{{username}}", WebUtility.HtmlEncode(userFullName));
        body = body.Replace("{{name}}", WebUtility.HtmlEncode(name));
        body = body.Replace("{{url}}", url);
        body = body.Replace("{{value}}", value);
        body = body.Replace("{{fields}}", WebUtility.HtmlEncode(context.Changes ?? string.Empty));
        body = body.Replace("{{attachment}}", WebUtility.HtmlEncode(attachmentName));

        // The date is the UTC send date in yyyy-MM-dd form, not the time of the activity.
        body = body.Replace("{{date}}", DateTime.UtcNow.ToString("yyyy-MM-dd"));
        // The subject is plain text, so names are inserted without HTML encoding.
        subject = subject.Replace("{{username}}", userFullName);
        subject = subject.Replace("{{name}}", name);
        subject = subject.Replace("{{attachment}}", attachmentName);
        EmailMessage message = new()
        {
            Subject = subject,
            HtmlBody = body,
            From = sender
        };


        messages.Add(message);
        return messages;
    }

    /// <summary>
    /// Reads user ids from a change value that may be a single id, a JSON array or any non-string
    /// collection. Entries that do not parse are skipped, so a JSON array [3,"7","x"] gives [3, 7].
    /// Null or any other shape gives an empty list.
    /// </summary>
    private static List<long> GetUserIds(object? value)
    {
        if (value == null)
            return new List<long>(0);

        // The single-value check comes first, so the string "12" gives [12]. A non-numeric string
        // falls through and is excluded below, so it is not enumerated as characters.
        if (TryGetUserId(value, out var userId))
            return new List<long> { userId };

        if (value is JsonElement je &&
            je.ValueKind == JsonValueKind.Array)
        {
            var result = new List<long>();
            foreach (var item in je.EnumerateArray())
                if (TryGetUserId(item, out var id))
                    result.Add(id);

            return result;
        }

        if (value is IEnumerable enumerable &&
            value is not string)
        {
            var result = new List<long>();
            foreach (var item in enumerable)
                if (TryGetUserId(item, out var id))
                    result.Add(id);

            return result;
        }

        return new List<long>(0);
    }

    /// <summary>
    /// Only comment and comment-edit activities count as mentions, and only for ids listed in
    /// MentionIds.
    /// </summary>
    private static bool IsMentionRecipient(ProjectTaskActivity projectTaskActivity, long userId)
    {
        return (projectTaskActivity.Type == ProjectTaskActivityType.Message || projectTaskActivity.Type == ProjectTaskActivityType.MessageChange) &&
               projectTaskActivity.MentionIds.FastAny(x => x == userId);
    }

    /// <summary>
    /// An int widens to long. Strings and JValue tokens are parsed from their text. A JsonElement
    /// goes to the struct overload below, chosen by its static type.
    /// </summary>
    private static bool TryGetUserId(object? value, out long userId)
    {
        switch (value)
        {
            case long l:
                userId = l;
                return true;
            case int i:
                userId = i;
                return true;
            case string s:
                return long.TryParse(s, out userId);
            case JValue token:
                return long.TryParse(token.ToString(), out userId);
            case JsonElement jsonElement:
                return TryGetUserId(jsonElement, out userId);
            default:
                userId = 0;
                return false;
        }
    }

    /// <summary>
    /// Numbers use TryGetInt64, so fractional or out-of-range values fail. Numeric strings are
    /// parsed. Other kinds return false with userId set to 0.
    /// </summary>
    private static bool TryGetUserId(JsonElement value, out long userId)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return long.TryParse(value.GetString(), out userId);
            case JsonValueKind.Number:
                return value.TryGetInt64(out userId);
            default:
                userId = 0;
                return false;
        }
    }

    /// <summary>
    /// The argument checks run before the try block, so they are the only exceptions that reach the
    /// caller. Later errors are logged, and messages already queued stay queued.
    /// </summary>
    public void Notify(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user,
        ProjectTask? old)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(projectTaskActivity);
        ArgumentNullException.ThrowIfNull(user);
        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start Notification task.Id:{TaskId}; user.Id:{UserId}; type:{ProjectTaskActivityType}",
                    task.Id, user.Id, projectTaskActivity.Type);
            }

            // The sender mailbox is configured per customer of the acting user; without one,
            // nothing is sent.
            var userEmail = _emailNotifyService.GetSendUser(user.CustomerId);
            if (userEmail == null)
            {
                _logger.LogWarning("Notification is not setup {UserCustomerId}", user.CustomerId);
                return;
            }

            var type = string.Empty;
            var changesValue = string.Empty;

            // Activity types not listed leave the type empty. No recipient then gets a message,
            // because the mention override applies only to comment types, which always set a type.
            switch (projectTaskActivity.Type)
            {
                case ProjectTaskActivityType.ChangeStatus:
                    type = "ProjectChangedStatus";
                    break;
                case ProjectTaskActivityType.Created:
                    type = "ProjectAddNewTask";
                    break;
                case ProjectTaskActivityType.AssignPerformers:
                    type = ProjectAssignTaskNotificationType;
                    break;
                case ProjectTaskActivityType.ChangeAttribute:
                    // Each change with at least one value becomes a line "old->new" with null
                    // shown as "Empty". For example, old "Low" and new null give "Low->Empty".
                    var sb = new StringBuilder();
                    if (projectTaskActivity.ChangeItems != null)
                    {
                        foreach (var x in projectTaskActivity.ChangeItems)
                        {
                            if (x.NewValue != null || x.OldValue != null)
                                sb.AppendLine($"{x.OldValue ?? "Empty"}->{x.NewValue ?? "Empty"}");
                        }
                    }


                    type = "ProjectChangedTask";
                    changesValue = sb.ToString();
                    break;
                case ProjectTaskActivityType.Message:
                    type = ProjectAddCommentNotificationType;
                    break;
                case ProjectTaskActivityType.MessageChange:
                    type = "ProjectChangedComment";
                    break;
                case ProjectTaskActivityType.UploadPhoto:
                    type = "ProjectUploadAttachment";
                    break;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Notification task.Id:{TaskId}; user.Id:{UserId}; type:{ProjectTaskActivityType}; notificationType:{NotificationType}; HasAttachments:{HasAttachments}",
                    task.Id, user.Id, projectTaskActivity.Type, type, projectTaskActivity.HasAttachments);
            }

            var usersEmail = new List<long>();

            // On assignment only performers added by this change are notified, and the actor is
            // excluded. Old [1,2], new [2,3,4] and actor 4 give [3].
            if (projectTaskActivity.Type == ProjectTaskActivityType.AssignPerformers)
            {
                if (projectTaskActivity.ChangeItems.FastAny())
                {
                    var performersChange = projectTaskActivity.ChangeItems!
                        .FirstOrDefault(x => string.Equals(x.FieldName, PerformersFieldName, StringComparison.Ordinal));

                    if (performersChange != null)
                    {
                        var oldIds = GetUserIds(performersChange.OldValue);
                        var addedPerformers = GetUserIds(performersChange.NewValue)
                            .Except(oldIds)
                            .Where(x => x != user.Id)
                            .ToList();

                        if (addedPerformers.FastAny())
                            usersEmail.AddRange(addedPerformers);
                    }
                }
            }
            else
            {
                // Performers and the author are filtered against the actor, but mentioned ids are
                // added as they are.
                if (task.Performers.FastAny())
                    usersEmail.AddRange(task.Performers.Where(x => x.UserId != user.Id).Select(x => x.UserId));
                if (task.AuthorId != user.Id)
                    usersEmail.Add(task.AuthorId);

                if (projectTaskActivity.MentionIds.FastAny())
                    usersEmail.AddRange(projectTaskActivity.MentionIds!);
            }

            var members = new Dictionary<long, User>();
            if (usersEmail.FastAny())
            {
                // Duplicates are removed so each user gets one email. Users who are not found or
                // have no email are dropped from the dictionary.
                usersEmail = usersEmail.Distinct().ToList();

                foreach (var userId in usersEmail)
                {
                    var u = _userService.Get(userId, false);
                    if (u != null && !string.IsNullOrWhiteSpace(u.Email))
                        members[userId] = u;
                }
            }

            // The activity's attachments are loaded once and reused for every recipient and
            // message below.
            var pAttachments = _attachmentRepository.GetByEntity([projectTaskActivity.Id],
                    EntityTypes.ProjectTaskActivity
            );

            List<EmailMessageAttachment>? attachments = null;

            attachments = new List<EmailMessageAttachment>();


            foreach (var pAttachment in pAttachments)
            {
                var ms = new MemoryStream();
                using (var stream = _fileService.GetStream(pAttachment.FileId))
                {
                    // The source is rewound before copying and the copy is rewound after it. The
                    // using disposes only the source stream; the memory copy is kept for building
                    // each message later.
                    stream.Position = 0;
                    stream.CopyTo(ms);
                    ms.Position = 0;

                    attachments.Add(new EmailMessageAttachment
                    {
                        FileId = pAttachment.FileId, OwnerId = user.Id, Size = pAttachment.Size,
                        ContentType = pAttachment.MimeType, MimeType = pAttachment.MimeType,
                        FileName = pAttachment.Name, Stream = ms
                    });
                }
            }

            if (members.FastAny())
            {
                foreach (var memberPair in members)
                {
                    // A mentioned recipient of a comment gets the mention template instead of the
                    // activity's own template.
                    var messageType = IsMentionRecipient(projectTaskActivity, memberPair.Key)
                        ? ProjectTaskMentionNotificationType
                        : type;

                    // An empty type yields no messages, so this recipient is skipped without
                    // calling GetSendEmailMessage.
                    var emailMessages = string.IsNullOrWhiteSpace(messageType)
                        ? new List<EmailMessage>(0)
                        : GetSendEmailMessage(new ProjectEmailMessageContext
                        {
                            Type = messageType,
                            Value = projectTaskActivity.Description,
                            Task = task,
                            Actor = user,
                            Recipient = memberPair.Value,
                            Sender = userEmail,
                            Changes = changesValue
                        });
                    foreach (var emailMessage in emailMessages)
                    {
                        // Each message goes from the customer's sender mailbox to one recipient,
                        // with the recipient's full name as the display name.
                        using var mimeMessage = new MimeMessage();
                        mimeMessage.Subject = emailMessage.Subject;
                        mimeMessage.From.Add(new MailboxAddress(emailMessage.From.Name, emailMessage.From.Address));
                        mimeMessage.To.Add(new MailboxAddress(memberPair.Value.Contact.GetFullName(),
                            memberPair.Value.Email));
                        var builder = new BodyBuilder();
                        builder.HtmlBody = emailMessage.HtmlBody;
                        // Each attachment is copied into a new stream for every message, so the
                        // MIME parts never share the cached buffer. The cached stream is rewound
                        // first because the previous copy left it at the end.
                        foreach (var emailMessageAttachment in attachments)
                        {
                            var emailMimeAttachment = new MimePart();
                            emailMimeAttachment.FileName = emailMessageAttachment.FileName;
                            emailMimeAttachment.IsAttachment = true;
                            var attachmentStream = new MemoryStream();
                            emailMessageAttachment.Stream.Position = 0;
                            emailMessageAttachment.Stream.CopyTo(attachmentStream);
                            attachmentStream.Position = 0;
                            emailMimeAttachment.Content =
                                new MimeContent(attachmentStream, ContentEncoding.Default);
                            builder.Attachments.Add(emailMimeAttachment);
                        }

                        mimeMessage.Body = builder.ToMessageBody();
                        // The queued send is tagged with the sender mailbox id, the actor's
                        // customer and the notification send type. The using declaration disposes
                        // the MimeMessage when this iteration ends, after the enqueue call
                        // returns.
                        _emailService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
                        {
                            EmailId = userEmail.Id,
                            CustomerId = user.CustomerId,
                            Type = EmailMessageSendType.Notification
                        });
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Errors from lookups, file reads or queueing end the whole notification run and are
            // logged only.
            _logger.LogError(exception, "{EMessage}", exception.Message);
        }
    }

    /// <summary>
    /// Carries the inputs for one message. Actor, Recipient and Sender start as null! and must be
    /// set by the caller, while Task is nullable and is checked in GetSendEmailMessage.
    /// </summary>
    private sealed class ProjectEmailMessageContext
    {
        public string Type { get; init; } = string.Empty;
        public string? Value { get; init; }
        public ProjectTask? Task { get; init; }
        public User Actor { get; init; } = null!;
        public User Recipient { get; init; } = null!;
        public UserEmail Sender { get; init; } = null!;
        public string? Changes { get; init; }
        public List<ProjectAttachment>? ProjectAttachments { get; init; }
    }
}
