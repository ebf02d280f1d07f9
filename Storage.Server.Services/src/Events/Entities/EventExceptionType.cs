using Storage.Server.Contracts;

namespace Storage.Server.Services.Events.Entities
{
    public enum EventExceptionType
    {
        /// <summary>
        /// Zero value, so an unassigned EventExceptionType reads as Default.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Применить к данному событию и всем зависимым
        /// </summary>
        All = 1,
        /// <summary>
        /// Применить к данному событию и следующим
        /// </summary>
        Following = 2
    }
}
