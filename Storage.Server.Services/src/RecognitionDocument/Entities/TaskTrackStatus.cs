/*
 * Lists the states of a recognition task; StringEnumConverter honours EnumMember, so each state is
 * written to JSON as its lowercase Value, for example Processing as "processing", and read back
 * from it.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Storage.Server.Services.RecognitionDocument.Entities
{
    /// <summary>
    /// Error is -1, below Unknown's 0, so default(TaskTrackStatus) is Unknown rather than Error;
    /// the others run Queued 1, Processing 2, Completed 3.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TaskTrackStatus
    {
        /// <summary>
        /// Unknown
        /// </summary>
        [EnumMember(Value="unknown")]
        Unknown = 0,

        /// <summary>
        /// Error
        /// </summary>
        [EnumMember(Value="error")]
        Error = -1,

        /// <summary>
        /// Queued
        /// </summary>
        [EnumMember(Value="queued")]
        Queued = 1,

        /// <summary>
        /// Processing
        /// </summary>
        [EnumMember(Value="processing")]
        Processing = 2,

        /// <summary>
        /// Completed
        /// </summary>
        [EnumMember(Value="completed")]
        Completed = 3
    }
}
