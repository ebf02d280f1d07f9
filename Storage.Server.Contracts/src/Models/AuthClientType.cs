namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Legacy is 0 and is the default client type.
    /// </summary>
    public enum AuthClientType
    {
        Legacy = 0,
        Federation = 1,
        Standard = 2,
        Public = 3,

        /// <summary>Application of the dialogs service; its tokens are bound to the client (OAuth20Controller v2 of another version); a new value.</summary>
        DialogsServiceApp = 4,
    }
}
