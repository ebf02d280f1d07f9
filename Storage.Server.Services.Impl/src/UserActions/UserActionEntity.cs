namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    ///     Entity
    /// </summary>
    public sealed class UserActionEntity
    {
        /// <summary>
        ///     Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Id
        /// </summary>
        public long Id { get; set; }
    }
}
