namespace Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Типы таблиц хранилищ
    /// </summary>
    [Flags]
    public enum StorageConfigurationType
    {
        /// <summary>
        /// Не известный тип
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// S3 файл
        /// </summary>
        S3 = 1,

        /// <summary>
        /// Файл в файловом хранилище
        /// </summary>
        Fs = 2,

        /// <summary>
        /// Шифрованый файл
        /// </summary>
        Encrypted = 4,

        /// <summary>
        /// Шифрованый файл в S3
        /// </summary>
        S3Encrypted = 5,

        /// <summary>
        /// Шифрованый файл в файловом хранилище
        /// </summary>
        FsEncrypted = 6,
    }
}
