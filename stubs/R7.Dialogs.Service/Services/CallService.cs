// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using System.Security.Cryptography;
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>
/// Calls of the chats: one running call per chat, joined by members (or by guests through a
/// guest link); each participant gets a connection to the call's room on the configured call
/// server. Recordings are marks of when a call was recorded.
/// </summary>
public sealed class CallService : ICallService, ICallExtrasService
{
    private readonly DialogsStore _store;
    private readonly DialogsServiceOptions _options;

    public CallService(DialogsStore store, DialogsServiceOptions options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? new DialogsServiceOptions();
    }

    public Task<CallConnection> JoinAsync(DialogsUser user, long chatId, CallRequest request, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.Remember(user);
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type == ChatType.Saved)
                throw DialogsServiceException.BadRequest("No calls in saved messages");
            var call = RunningCall(chatId);
            if (call == null)
            {
                call = new CallEntry
                {
                    Id = _store.NextId(),
                    ChatId = chatId,
                    InitiatorId = user.Id,
                    Video = request?.Video ?? false,
                    State = CallState.Ringing,
                    StartedAt = DateTime.UtcNow
                };
                foreach (var id in chat.Members.Keys.Where(id => id != user.Id))
                    call.Invited.Add(id);
                _store.Calls[call.Id] = call;
            }
            else
            {
                call.State = CallState.Active;
            }

            call.Participants.Add(user.Id);
            call.Invited.Remove(user.Id);
            return Task.FromResult(Connect(call, user.Name));
        }
    }

    public Task<CallConnection> AcceptAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.Remember(user);
            var call = CallOfMember(callId, user);
            if (call.State is CallState.Ended or CallState.Declined)
                throw new DialogsServiceException(409, "The call is over");
            call.State = CallState.Active;
            call.Participants.Add(user.Id);
            call.Invited.Remove(user.Id);
            return Task.FromResult(Connect(call, user.Name));
        }
    }

    public Task DeclineAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var call = CallOfMember(callId, user);
            call.Invited.Remove(user.Id);
            // A ringing call nobody else is invited to or in is declined as a whole.
            if (call.State == CallState.Ringing && call.Invited.Count == 0 && call.Participants.All(x => x == call.InitiatorId))
            {
                call.State = CallState.Declined;
                call.EndedAt = DateTime.UtcNow;
            }
        }

        return Task.CompletedTask;
    }

    public Task EndAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var call = CallOfMember(callId, user);
            call.Participants.Remove(user.Id);
            var chat = _store.Chats[call.ChatId];
            var isAdmin = chat.Members.TryGetValue(user.Id, out var member) && member.Role != MemberRole.Member;
            // The call ends when its last participant leaves, or for everyone when its initiator
            // or a chat admin ends it.
            if (call.Participants.Count == 0 || call.InitiatorId == user.Id || isAdmin)
            {
                call.State = CallState.Ended;
                call.EndedAt = DateTime.UtcNow;
                call.Participants.Clear();
                call.Invited.Clear();
                call.GuestCodes.Clear();
                foreach (var recording in _store.Recordings.Values.Where(x => x.ChatId == call.ChatId && x.StoppedAt == null))
                    recording.StoppedAt = call.EndedAt;
            }
        }

        return Task.CompletedTask;
    }

    public Task<List<CallHistoryItem>> GetHistoryAsync(DialogsUser user, long? beforeId, int limit, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            var chatIds = _store.Chats.Values.Where(x => !x.Deleted && x.Members.ContainsKey(user.Id)).Select(x => x.Id).ToHashSet();
            var result = _store.Calls.Values
                .Where(x => chatIds.Contains(x.ChatId) && (!beforeId.HasValue || x.Id < beforeId.Value))
                .OrderByDescending(x => x.Id)
                .Take(limit <= 0 ? 50 : limit)
                .Select(x => new CallHistoryItem
                {
                    CallId = x.Id,
                    ChatId = x.ChatId,
                    InitiatorId = x.InitiatorId,
                    State = x.State,
                    Video = x.Video,
                    StartedAt = x.StartedAt,
                    EndedAt = x.EndedAt,
                    ParticipantIds = x.Participants.OrderBy(id => id).ToList()
                })
                .ToList();
            return Task.FromResult(result);
        }
    }

    public Task InviteAsync(DialogsUser user, long chatId, CallInviteRequest request, CancellationToken cancellationToken)
    {
        var ids = (request?.UserIds ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0)
            throw DialogsServiceException.BadRequest("No users to invite");
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            var call = RunningCall(chatId) ?? throw DialogsServiceException.NotFound("Call in chat " + chatId);
            foreach (var id in ids)
            {
                if (!chat.Members.ContainsKey(id))
                    throw DialogsServiceException.BadRequest("User " + id + " is not a member of the chat");
                if (!call.Participants.Contains(id))
                    call.Invited.Add(id);
            }
        }

        return Task.CompletedTask;
    }

    public Task<GuestLink> CreateGuestLinkAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var call = RunningCall(chatId) ?? throw DialogsServiceException.NotFound("Call in chat " + chatId);
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var expiresAt = DateTime.UtcNow.Add(_options.GuestLinkLifetime);
            call.GuestCodes[code] = expiresAt;
            var baseUrl = (_options.StorageUrl ?? string.Empty).TrimEnd('/');
            return Task.FromResult(new GuestLink { Code = code, ExpiresAt = expiresAt, Url = baseUrl + "/api/v1/dialogs/guest/" + code });
        }
    }

    public Task<CallConnection> JoinAsGuestAsync(string code, string name, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw DialogsServiceException.BadRequest("Code is required");
        lock (_store.Lock)
        {
            var call = _store.Calls.Values.FirstOrDefault(x => x.GuestCodes.TryGetValue(code, out var expiresAt) && expiresAt > DateTime.UtcNow);
            if (call == null || call.State is CallState.Ended or CallState.Declined)
                throw DialogsServiceException.NotFound("Guest link");
            return Task.FromResult(Connect(call, string.IsNullOrWhiteSpace(name) ? "Guest" : name.Trim()));
        }
    }

    public Task<RecordingModel> GetRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var recording = _store.Recordings.Values.Where(x => x.ChatId == chatId && x.StoppedAt == null).OrderByDescending(x => x.Id).FirstOrDefault();
            return Task.FromResult(recording == null ? null : Map(recording));
        }
    }

    public Task<RecordingModel> StartRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var call = RunningCall(chatId) ?? throw DialogsServiceException.NotFound("Call in chat " + chatId);
            if (!call.Participants.Contains(user.Id))
                throw DialogsServiceException.Forbidden("Only a participant of the call may record it");
            var running = _store.Recordings.Values.FirstOrDefault(x => x.ChatId == chatId && x.StoppedAt == null);
            if (running != null)
                return Task.FromResult(Map(running));
            var recording = new RecordingEntry { Id = _store.NextId(), ChatId = chatId, StartedBy = user.Id, StartedAt = DateTime.UtcNow };
            _store.Recordings[recording.Id] = recording;
            return Task.FromResult(Map(recording));
        }
    }

    public Task StopRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var recording = _store.Recordings.Values.FirstOrDefault(x => x.ChatId == chatId && x.StoppedAt == null)
                            ?? throw DialogsServiceException.NotFound("Recording in chat " + chatId);
            recording.StoppedAt = DateTime.UtcNow;
        }

        return Task.CompletedTask;
    }

    private CallEntry RunningCall(long chatId) =>
        _store.Calls.Values.FirstOrDefault(x => x.ChatId == chatId && x.State is CallState.Ringing or CallState.Active);

    private CallEntry CallOfMember(long callId, DialogsUser user)
    {
        if (!_store.Calls.TryGetValue(callId, out var call))
            throw DialogsServiceException.NotFound("Call " + callId);
        _store.ChatOfMember(call.ChatId, user);
        return call;
    }

    private CallConnection Connect(CallEntry call, string participantName)
    {
        var room = $"chat-{call.ChatId}-call-{call.Id}";
        return new CallConnection
        {
            CallId = call.Id,
            ChatId = call.ChatId,
            Room = room,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            Url = string.IsNullOrWhiteSpace(_options.CallServerUrl) ? null : _options.CallServerUrl.TrimEnd('/') + "/" + room,
            Video = call.Video,
            ParticipantName = participantName
        };
    }

    private static RecordingModel Map(RecordingEntry x) => new()
    {
        Id = x.Id,
        ChatId = x.ChatId,
        StartedBy = x.StartedBy,
        StartedAt = x.StartedAt,
        StoppedAt = x.StoppedAt
    };
}
