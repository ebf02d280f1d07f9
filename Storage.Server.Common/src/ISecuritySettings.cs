namespace Storage.Server.Common
{
    /// <summary>
    /// Installation-wide security switches.
    /// </summary>
    public interface ISecuritySettings
    {
        /// <summary>
        /// Users may open the profiles of other users found in search.
        /// </summary>
        bool CanAccessProfile { get; }

        /// <summary>
        /// Contact search may match parts of names (LIKE) rather than whole words only.
        /// </summary>
        bool CanLikeSearch { get; }

        /// <summary>
        /// Certificates of mail and other servers are not checked.
        /// </summary>
        bool SwitchOffCheckSslCert { get; }
    }
}
