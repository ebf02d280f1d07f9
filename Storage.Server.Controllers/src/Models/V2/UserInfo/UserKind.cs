namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    /// <summary>
    /// Вид пользователя, который использует формат старых пользователей.
    /// </summary>
    public enum UserKind
    {
        /// <summary>
        /// Тип пользователя не определен.
        /// </summary>
        None = 0,

        /// <summary>
        /// Обычный пользователь.
        /// </summary>
        Stuff = 1,

        /// <summary>
        /// Гость.
        /// </summary>
        Guest = 2,
    }
}
