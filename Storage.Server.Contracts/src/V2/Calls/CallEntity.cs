using System;

namespace Storage.Server.Contracts.V2.Calls
{
    public class CallEntity
    {
        public string ChatCallId { get; set; }

        /// <summary>
        /// Идентификатор звонка
        /// </summary>
        public string CallUid { get; set; }

        /// <summary>
        /// Идентификатор группы
        /// </summary>
        public string GroupUid { get; set; }

        /// <summary>
        /// Тип звонка
        /// </summary>
        public CallType CallType { get; set; }

        public long InitiatorId { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Null when no end time is recorded; Created has no null state.
        /// </summary>
        public DateTime? Ended { get; set; }
    }

  }
