/*
 * Records chat call membership changes according to the message's CallRequestState. On Accept the
 * users found by the given jids are saved as members of the room, and on Exit or ExitOtherPage the
 * given group and jid pairs are closed by setting an UntilDate. Closing goes through EndCalls,
 * which also closes the call of a member left alone in a group. Any other state does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Old
{
    public class SaveCallMembersMessageHandler : IMessageHandler<SaveCallMembersMessage>
    {
        private readonly IChatMemberRepository _memberRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatRoomRepository _chatRepository;

        public SaveCallMembersMessageHandler(IChatMemberRepository memberRepository, IUserRepository userRepository,
            IChatRoomRepository chatRepository)
        {
            _memberRepository = memberRepository;
            _userRepository = userRepository;
            _chatRepository = chatRepository;
        }

        public void Handle(SaveCallMembersMessage message)
        {
            if (message == null)
            {
                return;
            }

            switch (message.CallRequestState)
            {
                case CallRequestStates.Accept:
                    // The room is loaded before the jid checks and is passed to MapChatMember for
                    // every user.
                    var room = _chatRepository.Get(message.GroupUid);

                    if (!message.UserJids.FastAny())
                    {
                        return;
                    }

                    var users = _userRepository.GetByJids(message.UserJids).ToList();

                    if (!users.FastAny())
                    {
                        return;
                    }

                    var calls = users.Select(x => x.MapChatMember(room)).ToList();
                    // One mapped member per user found; jids that match no user are dropped.
                    _memberRepository.SaveWithUpdate(calls.ToList());

                    return;

                case CallRequestStates.Exit:

                    if (!message.UserJids.FastAny() || string.IsNullOrEmpty(message.GroupUid))
                    {
                        return;
                    }

                    // Exit applies the message's single GroupUid to every jid.
                    EndCalls(message.UserJids.Select(x => new EndCallEntity { GroupUid = message.GroupUid, JidTo = x }).ToList());
                    return;

                case CallRequestStates.ExitOtherPage:
                    if (!message.Calls.FastAny())
                    {
                        return;
                    }

                    // ExitOtherPage takes group and jid from each call entry, so one message can
                    // end calls in several groups.
                    EndCalls(message.Calls.Select(x => new EndCallEntity { GroupUid = x.GroupUid, JidTo = x.JidTo}).ToList());
                    return;
            }
        }

        /// <summary>
        /// Closes the given calls and adds any member who would be the last active one in their
        /// group.
        /// </summary>
        private void EndCalls(List<EndCallEntity> calls)
        {
            if (calls == null)
            {
                return;
            }

            var result = _memberRepository.Get(calls.Select(x => x.GroupUid), null);

            if (result.Data != null)
            {
                // Example: group G has active members A, B and C and calls end A and B; C is the
                // only active member left, so its group has Count 1 and C is added. If calls ended
                // only A, two would remain and nothing is added. Groups with no active member left
                // do not appear here.
                var offCalls = result.Data.Where(x => !x.UntilDate.HasValue &&
                    !calls.Any(m => m.GroupUid == x.GroupUid && m.JidTo == x.Jid))
                    .GroupBy(x => x.GroupUid)
                    .Where(x => x.Count() == 1)
                    .SelectMany(x => x.Select(y => new EndCallEntity
                    {
                        GroupUid = y.GroupUid,
                        JidTo = y.Jid
                    })).ToList();

                if (offCalls.FastAny())
                {
                    calls.AddRange(offCalls);
                }
            }

            // Each group is closed in its own SetUntilDate call, stamped with the UTC time at that
            // call.
            foreach (var chatCalls in calls.GroupBy(x => x.GroupUid))
            {
                _memberRepository.SetUntilDate(chatCalls.Key, chatCalls.Select(x => x.JidTo), System.DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Pairs a group with the jid whose membership in it is to be closed.
        /// </summary>
        private class EndCallEntity
        {
            public string JidTo { get; set; }
            public string GroupUid { get; set; }
        }
    }
}
