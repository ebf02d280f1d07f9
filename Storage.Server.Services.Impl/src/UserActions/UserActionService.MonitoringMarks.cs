/*
 * Builds monitoring marks for document-monitoring actions: a note when the document is gone, and
 * display names for the acting user or the collaboration participants. LoadMonitoringMarks scans
 * the actions once, collecting document ids, user ids and parsed collaboration payloads. It then
 * loads documents and users in bulk and builds one mark per monitored action. A name is replaced
 * by the External text when the audience masks foreign names and the user's customer is outside
 * the audience's set. Deleted or blocked users get a status mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    public sealed partial class UserActionService : IUserActionService, IDisposable
    {
        /// <summary>
        /// The result is keyed by each action's position in the input list, and only monitoring
        /// actions get an entry. Null or empty input gives an empty dictionary without touching any
        /// repository.
        /// </summary>
        private Dictionary<int, MonitoringMark> LoadMonitoringMarks(
            IReadOnlyList<UserActionData> actions,
            string culture,
            MonitoringAudience audience,
            IReadOnlyDictionary<long, User> knownUsers = null)
        {
            var result = new Dictionary<int, MonitoringMark>();
            if (actions == null || actions.Count == 0)
            {
                return result;
            }

            var documentIds = new HashSet<long>();
            var userIds = new HashSet<long>();
            var monitoredActionIndexes = new List<int>();
            var collaborationByActionIndex = new Dictionary<int, DocumentCollaborationUserActionJson>();

            for (var index = 0; index < actions.Count; index++)
            {
                if (!IsDocumentMonitoring(actions[index].Type))
                {
                    continue;
                }

                monitoredActionIndexes.Add(index);
                if (actions[index].EntityId.HasValue)
                {
                    documentIds.Add(actions[index].EntityId.Value);
                }

                // A collaboration action whose JSON parses with a participant list contributes its
                // participants' ids instead of the action's own UserId. If parsing fails or the
                // list is null, the action's UserId is used. Ids of zero or less are skipped
                // because the name builders never look them up.
                if (actions[index].Type == UserActionType.DocumentCollaboration
                    && TryParseJson(actions[index].Json, out DocumentCollaborationUserActionJson collaboration)
                    && collaboration?.Participants != null)
                {
                    collaborationByActionIndex[index] = collaboration;
                    foreach (var participant in collaboration.Participants.Where(x => x.UserId > 0))
                    {
                        userIds.Add(participant.UserId);
                    }
                }
                else if (actions[index].UserId > 0)
                {
                    userIds.Add(actions[index].UserId);
                }
            }

            // Returning here avoids the document and user loads when no action is a monitoring
            // type.
            if (monitoredActionIndexes.Count == 0)
            {
                return result;
            }

            // Documents are fetched in one call for all collected ids, and any id not returned is
            // later treated as deleted.
            var documents = _documentRepository.GetShort(documentIds.ToList()).ToDictionary(x => x.Id);
            var users = LoadUsers(userIds, knownUsers);

            foreach (var actionIndex in monitoredActionIndexes)
            {
                var action = actions[actionIndex];
                string documentMark = null;
                // A missing EntityId, a document absent from the lookup, or a Status of -1 all
                // produce the DocumentDeleted text. Otherwise DocumentMark stays null.
                if (!action.EntityId.HasValue
                    || !documents.TryGetValue(action.EntityId.Value, out DocumentInfo document)
                    || document.Status == -1)
                {
                    documentMark = DocumentMonitoringTexts.DocumentDeleted(culture);
                }

                // For non-collaboration actions this leaves collaboration null, so
                // BuildMonitoringUserName falls back to the action's own user.
                collaborationByActionIndex.TryGetValue(actionIndex, out DocumentCollaborationUserActionJson collaboration);
                result[actionIndex] = new MonitoringMark
                {
                    DocumentMark = documentMark,
                    UserName = BuildMonitoringUserName(action, collaboration, users, culture, audience)
                };
            }

            return result;
        }

        /// <summary>
        /// Ids found in knownUsers are reused, and only the remaining ids go to the repository. Ids
        /// that neither source returns stay absent, which UserStatusMark reports as a deleted user.
        /// </summary>
        private Dictionary<long, User> LoadUsers(
            ICollection<long> ids,
            IReadOnlyDictionary<long, User> knownUsers)
        {
            var result = new Dictionary<long, User>(ids.Count);
            var missingIds = new List<long>(ids.Count);

            foreach (var id in ids)
            {
                if (knownUsers != null && knownUsers.TryGetValue(id, out User user))
                {
                    result[id] = user;
                }
                else
                {
                    missingIds.Add(id);
                }
            }

            if (missingIds.Count == 0)
            {
                return result;
            }

            foreach (var user in _userRepository.GetByIdsWithoutRoles(missingIds))
            {
                result[user.Id] = user;
            }
            return result;
        }

        private static string BuildMonitoringUserName(
            UserActionData action,
            DocumentCollaborationUserActionJson collaboration,
            Dictionary<long, User> users,
            string culture,
            MonitoringAudience audience)
        {
            // Participant names are joined with a comma and space. For example, an anonymous
            // participant and a foreign-customer participant give the Anonymous text, then ", ",
            // then the External text.
            if (action.Type == UserActionType.DocumentCollaboration && collaboration?.Participants != null)
            {
                return string.Join(", ", collaboration.Participants.Select(participant =>
                    MonitoringParticipantName(participant, users, culture, audience)));
            }

            if (action.UserId <= 0)
            {
                return DocumentMonitoringTexts.Anonymous(culture);
            }

            if (IsForeignUser(action.UserId, users, audience))
            {
                return DocumentMonitoringTexts.External(culture);
            }

            // Name wins unless it is blank or whitespace, in which case UserName is shown.
            var name = string.IsNullOrWhiteSpace(action.Name)
                ? action.UserName
                : action.Name;
            users.TryGetValue(action.UserId, out User user);
            return DocumentMonitoringTexts.WithMark(name, UserStatusMark(user, culture));
        }

        private static string MonitoringParticipantName(
            DocumentCollaborationParticipantJson participant,
            Dictionary<long, User> users,
            string culture,
            MonitoringAudience audience)
        {
            // The anonymous flag takes precedence. A participant with id zero or less who is not
            // flagged anonymous shows its raw UserName with no status mark.
            if (participant.IsAnonymous || participant.UserId <= 0)
            {
                return participant.IsAnonymous
                    ? DocumentMonitoringTexts.Anonymous(culture)
                    : participant.UserName;
            }
            if (IsForeignUser(participant.UserId, users, audience))
            {
                return DocumentMonitoringTexts.External(culture);
            }
            users.TryGetValue(participant.UserId, out User user);
            return DocumentMonitoringTexts.WithMark(participant.UserName, UserStatusMark(user, culture));
        }

        private static bool IsForeignUser(
            long userId,
            IReadOnlyDictionary<long, User> users,
            MonitoringAudience audience)
        {
            // An audience with MaskForeignNames off sees every name. Users that were not loaded,
            // or whose CustomerId is zero or less, are never masked. For example, with CustomerIds
            // {5}, a user with CustomerId 7 is foreign, while CustomerId 0 or 5 is not.
            if (!audience.MaskForeignNames || userId <= 0)
            {
                return false;
            }
            return users.TryGetValue(userId, out User user) && user.CustomerId > 0
                && !audience.CustomerIds.Contains(user.CustomerId);
        }

        /// <summary>
        /// Masking is turned off only for super admins, and the customer list is copied into a set
        /// for Contains lookups.
        /// </summary>
        private static MonitoringAudience CreateAudience(User user, List<int> customers)
        {
            return new MonitoringAudience
            {
                MaskForeignNames = !user.IsSuperAdmin(),
                CustomerIds = customers.ToHashSet()
            };
        }

        /// <summary>
        /// A user that was not found is marked the same way as one with Deleted status. Blocked and
        /// BlockedLogin share the blocked text, and any other status yields null.
        /// </summary>
        private static string UserStatusMark(User user, string culture)
        {
            if (user == null || user.Status == UserStatus.Deleted)
            {
                return DocumentMonitoringTexts.UserDeleted(culture);
            }
            return user.Status == UserStatus.Blocked || user.Status == UserStatus.BlockedLogin
                ? DocumentMonitoringTexts.UserBlocked(culture)
                : null;
        }

        /// <summary>
        /// A blank culture falls back to the default culture. The result is null when the
        /// repository finds no action type for the code.
        /// </summary>
        private string GetLocationActionType(string culture, string typeCode)
        {
            if (string.IsNullOrWhiteSpace(culture))
            {
                culture = CultureConst.Default;
            }
            return _userActionRepository.GetActionTypeByCode(typeCode, culture)?.Name;
        }
    }
}
