namespace Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Моделька, хранящая в себе информацию о мигрированном файле
    /// </summary>
    public class MigratedFileInfo
    {
        /// <summary>
        /// Id записи
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Id файлового хранилища, в котором находится оригинал
        /// </summary>
        public long OriginalStorageId { get; set; }
        /// <summary>
        /// Id файлового хранилища, в которое произведена миграция
        /// </summary>
        public long TargetStorageId { get; set; }
        /// <summary>
        /// Id нового файла
        /// </summary>
        public long MigratedFileId { get; set; }
        /// <summary>
        /// Исторический external id файла-источника (если он был заполнен).
        /// Используется для обратного сопоставления legacy-файла со списком папок DAV.
        /// </summary>
        public string SourceExternalId { get; set; }
        /// <summary>
        /// Id исходной папки, из которой был перенесен файл (если это папка).
        /// </summary>
        public long? SourceDirectoryId { get; set; }
        /// <summary>
        /// Признак директории у исходной записи.
        /// </summary>
        public bool? SourceIsFolder { get; set; }
        /// <summary>
        /// Признак local-файла у исходной записи.
        /// </summary>
        public bool? SourceIsLocal { get; set; }
    }
}
