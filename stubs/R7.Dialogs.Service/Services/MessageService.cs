// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>Messages of the chats, kept in the <see cref="DialogsStore"/>.</summary>
public sealed class MessageService : IMessageService
{
    private const int MaxPage = 200;
    private readonly DialogsStore _store;

    public MessageService(DialogsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<MessagesPage> GetMessagesAsync(DialogsUser user, long chatId, MessagesQuery query, CancellationToken cancellationToken)
    {
        query ??= new MessagesQuery();
        var limit = query.Limit <= 0 ? 50 : Math.Min(query.Limit, MaxPage);
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var items = _store.MessagesOf(chatId);
            if (query.TopicId.HasValue)
                items = items.Where(x => x.TopicId == query.TopicId || x.Id == query.TopicId);
            if (!string.IsNullOrWhiteSpace(query.Search))
                items = items.Where(x => x.Text != null && x.Text.Contains(query.Search, StringComparison.OrdinalIgnoreCase));

            List<MessageEntry> page;
            bool hasMore;
            if (query.AfterId.HasValue)
            {
                var newer = items.Where(x => x.Id > query.AfterId.Value).OrderBy(x => x.Id).ToList();
                page = newer.Take(limit).ToList();
                hasMore = newer.Count > limit;
            }
            else
            {
                var older = items.Where(x => !query.BeforeId.HasValue || x.Id < query.BeforeId.Value).OrderByDescending(x => x.Id).ToList();
                page = older.Take(limit).OrderBy(x => x.Id).ToList();
                hasMore = older.Count > limit;
            }

            return Task.FromResult(new MessagesPage { Items = page.Select(_store.Map).ToList(), HasMore = hasMore });
        }
    }

    public Task<MessageModel> GetMessageAsync(DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            return Task.FromResult(_store.Map(_store.MessageOfMember(messageId, user, out _)));
        }
    }

    public Task<MessageModel> SendAsync(DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken)
    {
        if (request == null || (string.IsNullOrWhiteSpace(request.Text) && (request.Attachments == null || request.Attachments.Count == 0)))
            throw DialogsServiceException.BadRequest("A message needs text or attachments");
        lock (_store.Lock)
        {
            _store.Remember(user);
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type == ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            if (request.ReplyToId.HasValue && !_store.MessagesOf(chatId).Any(x => x.Id == request.ReplyToId.Value))
                throw DialogsServiceException.NotFound("Message " + request.ReplyToId.Value);
            if (request.TopicId.HasValue && !_store.MessagesOf(chatId).Any(x => x.Id == request.TopicId.Value && x.IsTopic))
                throw DialogsServiceException.NotFound("Topic " + request.TopicId.Value);

            var message = _store.AddMessage(chat, user.Id, user.Name, request.Text, request.Attachments, request.ReplyToId, request.TopicId);
            var member = chat.Members[user.Id];
            member.Draft = null;
            member.DraftReplyToId = null;
            return Task.FromResult(_store.Map(message));
        }
    }

    public Task<MessageModel> EditAsync(DialogsUser user, long messageId, EditMessageRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request?.Text))
            throw DialogsServiceException.BadRequest("Text is required");
        lock (_store.Lock)
        {
            var message = _store.MessageOfMember(messageId, user, out _);
            if (message.SenderId != user.Id)
                throw DialogsServiceException.Forbidden("Only the sender may edit a message");
            message.Text = request.Text;
            message.EditedAt = DateTime.UtcNow;
            return Task.FromResult(_store.Map(message));
        }
    }

    public Task DeleteAsync(DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            Delete(user, messageId);
        }

        return Task.CompletedTask;
    }

    public Task DeleteManyAsync(DialogsUser user, DeleteMessagesRequest request, CancellationToken cancellationToken)
    {
        var ids = (request?.MessageIds ?? new List<long>()).Distinct().ToList();
        if (ids.Count == 0)
            throw DialogsServiceException.BadRequest("No messages to delete");
        lock (_store.Lock)
        {
            // All are checked before any is deleted, so one refusal deletes nothing.
            foreach (var id in ids)
                CheckCanDelete(user, id);
            foreach (var id in ids)
                Delete(user, id);
        }

        return Task.CompletedTask;
    }

    private MessageEntry CheckCanDelete(DialogsUser user, long messageId)
    {
        var message = _store.MessageOfMember(messageId, user, out var chat);
        if (message.SenderId != user.Id)
            DialogsStore.RequireAdmin(chat, user.Id);
        return message;
    }

    private void Delete(DialogsUser user, long messageId)
    {
        var message = CheckCanDelete(user, messageId);
        message.Deleted = true;
        message.Pinned = false;
        if (_store.Chats.TryGetValue(message.ChatId, out var chat) && chat.LastMessageId == message.Id)
            chat.LastMessageId = _store.MessagesOf(chat.Id).Select(x => (long?)x.Id).Max();
    }

    public Task<List<MessageModel>> ForwardAsync(DialogsUser user, Ks24Credentials credentials, ForwardMessagesRequest request, CancellationToken cancellationToken)
    {
        var ids = (request?.MessageIds ?? new List<long>()).Distinct().ToList();
        if (ids.Count == 0)
            throw DialogsServiceException.BadRequest("No messages to forward");
        lock (_store.Lock)
        {
            _store.Remember(user);
            var sources = ids.Select(id => _store.MessageOfMember(id, user, out _)).OrderBy(x => x.Id).ToList();
            var target = _store.ChatOfMember(request.ToChatId, user);
            if (target.Type == ChatType.Channel)
                DialogsStore.RequireAdmin(target, user.Id);

            var result = new List<MessageModel>();
            if (!string.IsNullOrWhiteSpace(request.Comment))
                result.Add(_store.Map(_store.AddMessage(target, user.Id, user.Name, request.Comment, null)));
            foreach (var source in sources)
            {
                var copy = _store.AddMessage(target, user.Id, user.Name, source.Text,
                    source.Attachments.Select(a => new AttachmentRequest { DocumentId = a.DocumentId, Name = a.Name, MimeType = a.MimeType, Size = a.Size, Url = a.Url }),
                    forwardedFromId: source.Id);
                result.Add(_store.Map(copy));
            }

            return Task.FromResult(result);
        }
    }

    public Task<MessageModel> AddReactionAsync(DialogsUser user, long messageId, ReactionRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request?.Emoji))
            throw DialogsServiceException.BadRequest("Emoji is required");
        lock (_store.Lock)
        {
            var message = _store.MessageOfMember(messageId, user, out _);
            if (!message.Reactions.TryGetValue(request.Emoji, out var users))
                message.Reactions[request.Emoji] = users = new HashSet<long>();
            users.Add(user.Id);
            return Task.FromResult(_store.Map(message));
        }
    }

    public Task<MessageModel> RemoveReactionAsync(DialogsUser user, long messageId, string emoji, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(emoji))
            throw DialogsServiceException.BadRequest("Emoji is required");
        lock (_store.Lock)
        {
            var message = _store.MessageOfMember(messageId, user, out _);
            if (message.Reactions.TryGetValue(emoji, out var users))
            {
                users.Remove(user.Id);
                if (users.Count == 0)
                    message.Reactions.Remove(emoji);
            }

            return Task.FromResult(_store.Map(message));
        }
    }

    public Task<MessageModel> SetPinnedAsync(DialogsUser user, long messageId, bool pinned, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var message = _store.MessageOfMember(messageId, user, out var chat);
            if (chat.Type is ChatType.Group or ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            message.Pinned = pinned;
            return Task.FromResult(_store.Map(message));
        }
    }

    public Task<List<MessageModel>> GetPinnedAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            return Task.FromResult(_store.MessagesOf(chatId).Where(x => x.Pinned).OrderByDescending(x => x.Id).Select(_store.Map).ToList());
        }
    }

    public Task UnpinAllAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Group or ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            foreach (var message in _store.MessagesOf(chatId).Where(x => x.Pinned))
                message.Pinned = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>Members other than the sender whose read mark has reached the message.</summary>
    public Task<List<ReaderModel>> GetReadersAsync(DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var message = _store.MessageOfMember(messageId, user, out var chat);
            var result = chat.Members.Values
                .Where(x => x.UserId != message.SenderId && (x.LastReadMessageId ?? 0) >= message.Id)
                .OrderBy(x => x.UserId)
                .Select(x => new ReaderModel { UserId = x.UserId, Name = _store.NameOf(x.UserId) })
                .ToList();
            return Task.FromResult(result);
        }
    }

    public Task<MessageModel> CreateTopicAsync(DialogsUser user, long chatId, string title, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw DialogsServiceException.BadRequest("Topic title is required");
        lock (_store.Lock)
        {
            _store.Remember(user);
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is not (ChatType.Group or ChatType.Channel))
                throw DialogsServiceException.BadRequest("Topics exist only in group chats");
            var message = _store.AddMessage(chat, user.Id, user.Name, title.Trim(), null, isTopic: true);
            return Task.FromResult(_store.Map(message));
        }
    }

    public Task<MediaSummary> GetMediaSummaryAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var attachments = _store.MessagesOf(chatId).SelectMany(x => x.Attachments).ToList();
            return Task.FromResult(new MediaSummary
            {
                Files = attachments.Count(x => x.Kind == MediaKind.File),
                Photos = attachments.Count(x => x.Kind == MediaKind.Photo),
                Videos = attachments.Count(x => x.Kind == MediaKind.Video),
                Audio = attachments.Count(x => x.Kind == MediaKind.Audio),
                Links = attachments.Count(x => x.Kind == MediaKind.Link)
            });
        }
    }

    public Task<List<MediaItem>> GetMediaAsync(DialogsUser user, long chatId, MediaQuery query, CancellationToken cancellationToken)
    {
        query ??= new MediaQuery();
        var limit = query.Limit <= 0 ? 50 : Math.Min(query.Limit, MaxPage);
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var result = _store.MessagesOf(chatId)
                .Where(x => !query.BeforeId.HasValue || x.Id < query.BeforeId.Value)
                .OrderByDescending(x => x.Id)
                .SelectMany(x => x.Attachments
                    .Where(a => !query.Kind.HasValue || a.Kind == query.Kind.Value)
                    .Select(a => new MediaItem { MessageId = x.Id, SenderId = x.SenderId, CreatedAt = x.CreatedAt, Attachment = a }))
                .Take(limit)
                .ToList();
            return Task.FromResult(result);
        }
    }
}
