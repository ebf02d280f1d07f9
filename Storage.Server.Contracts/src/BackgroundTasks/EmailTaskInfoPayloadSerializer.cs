/*
 * Converts folder cleanup and folder delete task info to and from JSON strings with
 * System.Text.Json default options. SerializeTaskInfo is overloaded by argument type, while each
 * deserializer carries its type in its name because a return type alone cannot pick an overload.
 */
using System.Text.Json;

namespace Storage.Server.Contracts.BackgroundTasks
{
    public static class EmailTaskInfoPayloadSerializer
    {
        public static string SerializeTaskInfo(EmailFolderCleanupTaskInfo info)
        {
            return JsonSerializer.Serialize(info);
        }

        /// <summary>
        /// The ! only silences the nullable warning: a JSON null literal still returns null, and
        /// empty or malformed text makes JsonSerializer throw JsonException.
        /// </summary>
        public static EmailFolderCleanupTaskInfo DeserializeEmailFolderCleanupTaskInfo(string json)
        {
            return JsonSerializer.Deserialize<EmailFolderCleanupTaskInfo>(json)!;
        }

        public static string SerializeTaskInfo(EmailFolderDeleteTaskInfo info)
        {
            return JsonSerializer.Serialize(info);
        }

        /// <summary>
        /// Behaves like the cleanup deserializer: JSON null gives null, and bad text throws.
        /// </summary>
        public static EmailFolderDeleteTaskInfo DeserializeEmailFolderDeleteTaskInfo(string json)
        {
            return JsonSerializer.Deserialize<EmailFolderDeleteTaskInfo>(json)!;
        }
    }
}
