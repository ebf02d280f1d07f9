namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Values are explicit; Ignored is 0, so it is what an uninitialized field of this type holds.
    /// </summary>
    public enum DocumentNameMaskStatus
    {
        /// <summary>
        /// Игнорируем
        /// </summary>
        Ignored = 0,
        /// <summary>
        /// Корректный формат маски
        /// </summary>
        Valid = 1,
        /// <summary>
        /// Неверный формат маски
        /// </summary>
        Invalid = 2,
    }
}
