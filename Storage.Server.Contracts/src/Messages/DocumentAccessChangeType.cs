namespace Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Тип изменения доступа к документу.
    /// Используется для различения полного отзыва доступа и понижения уровня доступа.
    /// </summary>
    public enum DocumentAccessChangeType
    {
        /// <summary>Полный отзыв доступа (пользователь удалён из групп/ролей доступа)</summary>
        Revoked = 1,
        
        /// <summary>Понижение уровня доступа (например, ReadWrite → Read)</summary>
        Downgraded = 2,
        /// <summary>Access granted or changed (004 DocumentService/DirectoryService of another version); a new value.</summary>
        GrantOrUpdate = 3
    }
}
