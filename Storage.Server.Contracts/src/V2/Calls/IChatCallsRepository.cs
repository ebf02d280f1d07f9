using System.Collections.Generic;

using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.V2.Calls
{
    public interface IChatCallsRepository
    {
        void StartCall(CallEntity call);

        void EndCall(CallEntity call);
        /// <summary>
        /// Ends a call by its id alone, without a full call entity.
        /// </summary>
        void EndCall(string chatCallId);

        List<CallEntity> GetCallsByGroupUid(string groupUid);

        /// <summary>
        /// Paged results; paging settings come from the request object.
        /// </summary>
        EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request);

        /// <summary>
        /// Возвращает список звонков, участниками которого является хотя бы один из указанных участников
        /// </summary>
        EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request);
    }
}
