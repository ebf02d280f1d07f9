// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>Chats and their members, kept in the <see cref="DialogsStore"/>.</summary>
public sealed class ChatService : IChatService
{
    private readonly DialogsStore _store;
    private readonly DialogsServiceOptions _options;
    private readonly HttpClient _http;

    public ChatService(DialogsStore store, DialogsServiceOptions options, HttpClient http = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? new DialogsServiceOptions();
        _http = http ?? new HttpClient();
    }

    public Task<List<ChatModel>> GetChatsAsync(DialogsUser user, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.Remember(user);
            var result = _store.Chats.Values
                .Where(x => !x.Deleted && x.Members.ContainsKey(user.Id))
                .Select(x => _store.Map(x, user.Id))
                .OrderByDescending(x => x.Pinned)
                .ThenByDescending(x => x.LastMessage?.CreatedAt ?? x.CreatedAt)
                .ToList();
            return Task.FromResult(result);
        }
    }

    public Task<ChatModel> GetChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            return Task.FromResult(_store.Map(chat, user.Id));
        }
    }

    public Task<ChatModel> CreateChatAsync(DialogsUser user, Ks24Credentials credentials, CreateChatRequest request, CancellationToken cancellationToken)
    {
        if (user == null)
            throw DialogsServiceException.Forbidden("Sign-in required");
        if (request == null)
            throw DialogsServiceException.BadRequest("Request is empty");

        var others = (request.MemberIds ?? new List<long>()).Where(x => x > 0 && x != user.Id).Distinct().ToList();
        lock (_store.Lock)
        {
            _store.Remember(user);
            if (request.Type == ChatType.Saved)
                return GetOrCreateSavedAsync(user, cancellationToken);

            if (request.Type == ChatType.Direct)
            {
                if (others.Count != 1)
                    throw DialogsServiceException.BadRequest("A direct chat has exactly one other member");

                // One direct chat per pair of users: the existing one is returned.
                var existing = _store.Chats.Values.FirstOrDefault(x => !x.Deleted && x.Type == ChatType.Direct
                    && x.Members.Count == 2 && x.Members.ContainsKey(user.Id) && x.Members.ContainsKey(others[0]));
                if (existing != null)
                    return Task.FromResult(_store.Map(existing, user.Id));
            }
            else if (string.IsNullOrWhiteSpace(request.Title))
            {
                throw DialogsServiceException.BadRequest("Chat title is required");
            }

            var now = DateTime.UtcNow;
            var chat = new ChatEntry
            {
                Id = _store.NextId(),
                Type = request.Type,
                Title = request.Type == ChatType.Direct ? null : request.Title.Trim(),
                Description = request.Description,
                OwnerId = user.Id,
                CreatedAt = now
            };
            chat.Members[user.Id] = new MemberEntry { UserId = user.Id, Role = MemberRole.Owner, JoinedAt = now };
            foreach (var id in others)
                chat.Members[id] = new MemberEntry { UserId = id, Role = MemberRole.Member, JoinedAt = now };
            _store.Chats[chat.Id] = chat;
            return Task.FromResult(_store.Map(chat, user.Id));
        }
    }

    public Task<ChatModel> UpdateChatAsync(DialogsUser user, long chatId, UpdateChatRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw DialogsServiceException.BadRequest("Request is empty");
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Direct or ChatType.Saved)
                throw DialogsServiceException.BadRequest("This chat can not be renamed");
            DialogsStore.RequireAdmin(chat, user.Id);
            if (request.Title != null)
            {
                if (string.IsNullOrWhiteSpace(request.Title))
                    throw DialogsServiceException.BadRequest("Chat title is required");
                chat.Title = request.Title.Trim();
            }

            if (request.Description != null)
                chat.Description = request.Description;
            return Task.FromResult(_store.Map(chat, user.Id));
        }
    }

    public Task DeleteChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type != ChatType.Direct && chat.Type != ChatType.Saved && chat.OwnerId != user.Id)
                throw DialogsServiceException.Forbidden("Only the owner may delete the chat");
            chat.Deleted = true;
            foreach (var message in _store.MessagesOf(chatId).ToList())
                message.Deleted = true;
        }

        return Task.CompletedTask;
    }

    public Task LeaveChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Direct or ChatType.Saved)
                throw DialogsServiceException.BadRequest("This chat can not be left");
            chat.Members.Remove(user.Id);
            if (chat.Members.Count == 0)
            {
                chat.Deleted = true;
            }
            else if (chat.OwnerId == user.Id)
            {
                // The oldest admin (or else the oldest member) becomes the owner.
                var next = chat.Members.Values.OrderByDescending(x => x.Role).ThenBy(x => x.JoinedAt).First();
                next.Role = MemberRole.Owner;
                chat.OwnerId = next.UserId;
            }
        }

        return Task.CompletedTask;
    }

    public Task<List<MemberModel>> GetMembersAsync(DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            var result = chat.Members.Values
                .OrderByDescending(x => x.Role)
                .ThenBy(x => x.JoinedAt)
                .Select(x => new MemberModel
                {
                    UserId = x.UserId,
                    Name = _store.NameOf(x.UserId),
                    Role = x.Role,
                    JoinedAt = x.JoinedAt,
                    LastReadMessageId = x.LastReadMessageId
                })
                .ToList();
            return Task.FromResult(result);
        }
    }

    public Task AddMembersAsync(DialogsUser user, Ks24Credentials credentials, long chatId, MembersRequest request, CancellationToken cancellationToken)
    {
        var ids = (request?.UserIds ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0)
            throw DialogsServiceException.BadRequest("No users to add");
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Direct or ChatType.Saved)
                throw DialogsServiceException.BadRequest("Members can not be added to this chat");
            if (chat.Type == ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            var now = DateTime.UtcNow;
            foreach (var id in ids.Where(id => !chat.Members.ContainsKey(id)))
                chat.Members[id] = new MemberEntry { UserId = id, Role = MemberRole.Member, JoinedAt = now };
        }

        return Task.CompletedTask;
    }

    public Task RemoveMemberAsync(DialogsUser user, long chatId, long userId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (userId == user.Id)
                return LeaveChatAsync(user, chatId, cancellationToken);
            DialogsStore.RequireAdmin(chat, user.Id);
            if (!chat.Members.TryGetValue(userId, out var member))
                throw DialogsServiceException.NotFound("Member " + userId);
            if (member.Role == MemberRole.Owner)
                throw DialogsServiceException.Forbidden("The owner can not be removed");
            chat.Members.Remove(userId);
        }

        return Task.CompletedTask;
    }

    public Task SetMemberRoleAsync(DialogsUser user, long chatId, long userId, MemberRoleRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw DialogsServiceException.BadRequest("Request is empty");
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.OwnerId != user.Id)
                throw DialogsServiceException.Forbidden("Only the owner may change roles");
            if (!chat.Members.TryGetValue(userId, out var member))
                throw DialogsServiceException.NotFound("Member " + userId);
            if (request.Role == MemberRole.Owner)
            {
                // Handing the chat over: the old owner stays as admin.
                chat.Members[user.Id].Role = MemberRole.Admin;
                chat.OwnerId = userId;
            }

            member.Role = request.Role;
        }

        return Task.CompletedTask;
    }

    public Task UpdateSettingsAsync(DialogsUser user, long chatId, MemberSettingsRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw DialogsServiceException.BadRequest("Request is empty");
        lock (_store.Lock)
        {
            var member = _store.ChatOfMember(chatId, user).Members[user.Id];
            member.Muted = request.Muted ?? member.Muted;
            member.Pinned = request.Pinned ?? member.Pinned;
            member.Archived = request.Archived ?? member.Archived;
        }

        return Task.CompletedTask;
    }

    public Task MarkReadAsync(DialogsUser user, long chatId, ReadRequest request, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            var member = chat.Members[user.Id];
            var last = request?.MessageId ?? _store.MessagesOf(chatId).Select(x => (long?)x.Id).Max();
            if (last.HasValue && last > (member.LastReadMessageId ?? 0))
                member.LastReadMessageId = last;
            if (member.LastReadMessageId > (member.LastDeliveredMessageId ?? 0))
                member.LastDeliveredMessageId = member.LastReadMessageId;
        }

        return Task.CompletedTask;
    }

    public Task MarkDeliveredAsync(DialogsUser user, DeliveredRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw DialogsServiceException.BadRequest("Request is empty");
        lock (_store.Lock)
        {
            var member = _store.ChatOfMember(request.ChatId, user).Members[user.Id];
            if (request.MessageId > (member.LastDeliveredMessageId ?? 0))
                member.LastDeliveredMessageId = request.MessageId;
        }

        return Task.CompletedTask;
    }

    public Task<ChatModel> GetOrCreateSavedAsync(DialogsUser user, CancellationToken cancellationToken)
    {
        if (user == null)
            throw DialogsServiceException.Forbidden("Sign-in required");
        lock (_store.Lock)
        {
            _store.Remember(user);
            var chat = _store.Chats.Values.FirstOrDefault(x => !x.Deleted && x.Type == ChatType.Saved && x.OwnerId == user.Id);
            if (chat == null)
            {
                var now = DateTime.UtcNow;
                chat = new ChatEntry { Id = _store.NextId(), Type = ChatType.Saved, Title = "Saved messages", OwnerId = user.Id, CreatedAt = now };
                chat.Members[user.Id] = new MemberEntry { UserId = user.Id, Role = MemberRole.Owner, JoinedAt = now };
                _store.Chats[chat.Id] = chat;
            }

            return Task.FromResult(_store.Map(chat, user.Id));
        }
    }

    /// <summary>
    /// The storage folder the chat's files are uploaded to. Created on first use on the storage
    /// (POST api/v1/DocumentDirectory/AddSubDirectory under the configured root folder) with the
    /// caller's credentials, then kept for the chat.
    /// </summary>
    public async Task<long> GetUploadFolderAsync(DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken)
    {
        string title;
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.UploadFolderId.HasValue)
                return chat.UploadFolderId.Value;
            title = chat.Title ?? ("Chat " + chat.Id);
        }

        if (string.IsNullOrWhiteSpace(credentials?.ServerUrl) || string.IsNullOrWhiteSpace(credentials.AccessToken))
            throw new DialogsServiceException(502, "Storage credentials are missing");
        if (_options.UploadRootFolderId <= 0)
            throw new DialogsServiceException(502, "No storage folder is set for chat uploads");

        using var message = new HttpRequestMessage(HttpMethod.Post,
            credentials.ServerUrl.TrimEnd('/') + "/api/v1/DocumentDirectory/AddSubDirectory")
        {
            Content = JsonContent.Create(new { parentId = _options.UploadRootFolderId, name = title })
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new DialogsServiceException(502, "Storage refused to create the upload folder: " + (int)response.StatusCode);

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = json.RootElement;
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
            root = root[0];
        if (root.ValueKind != JsonValueKind.Object
            || !(root.TryGetProperty("id", out var id) || root.TryGetProperty("Id", out id))
            || !id.TryGetInt64(out var folderId))
            throw new DialogsServiceException(502, "Storage answered without a folder id");

        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            chat.UploadFolderId ??= folderId;
            return chat.UploadFolderId.Value;
        }
    }

    /// <summary>
    /// Address of the storage's editor for a document shared in a chat (its EditRights endpoint).
    /// The document must be attached to a message in one of the user's chats.
    /// </summary>
    public Task<string> GetEditLinkAsync(DialogsUser user, long documentId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.StorageUrl))
            throw new DialogsServiceException(502, "Storage address is not set");
        lock (_store.Lock)
        {
            var shared = _store.Messages.Values.Any(x => !x.Deleted
                && x.Attachments.Any(a => a.DocumentId == documentId)
                && _store.Chats.TryGetValue(x.ChatId, out var chat) && !chat.Deleted && chat.Members.ContainsKey(user.Id));
            if (!shared)
                throw DialogsServiceException.NotFound("Document " + documentId);
        }

        return Task.FromResult(_options.StorageUrl.TrimEnd('/') + "/api/v1/Documents/EditRights?id=" + documentId);
    }

    public Task ClearHistoryAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Group or ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            foreach (var message in _store.MessagesOf(chatId).ToList())
                message.Deleted = true;
            chat.LastMessageId = null;
        }

        return Task.CompletedTask;
    }

    public Task TypingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            chat.LastTypingAt = DateTime.UtcNow;
            chat.LastTypingUserId = user.Id;
        }

        return Task.CompletedTask;
    }

    public Task SetDraftAsync(DialogsUser user, long chatId, DraftRequest request, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var member = _store.ChatOfMember(chatId, user).Members[user.Id];
            member.Draft = string.IsNullOrEmpty(request?.Text) ? null : request.Text;
            member.DraftReplyToId = member.Draft == null ? null : request.ReplyToId;
        }

        return Task.CompletedTask;
    }
}
