namespace Storage.Server.Contracts.V2.Users
{
    /// <summary>
    /// Тип изображения для параметра size для Avatars\user\{entityId}
    /// </summary>
    public enum AvatarImageType
    {
        /// <summary>
        /// Each value equals the pixel size, so (int)Size144 gives 144 for the size parameter.
        /// </summary>
        Size96 = 96,
        Size144 = 144,
        Pic512 = 512,
        Pic1024 = 1024
    }
}
