using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;
using System;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Описывает модель данных документа.
    /// </summary>
    public sealed class DocumentDataModel
    {
        /// <summary>
        /// Идентификатор документа.
        /// </summary>
        public long Id { get; set; }

        /// <inheritdoc cref="FileDataModel.Id"/>
        public long FileId { get; set; }

        /// <summary>
        /// Идентификатор исходного файла, если был вложением письма.
        /// </summary>
        public long? OriginalFileId { get; set; }

        /// <summary>
        /// Идентификатор файла предпросмотра.
        /// </summary>
        public long? PreviewFileId { get; set; }

        /// <summary>
        /// Идентификатор автора документа.
        /// </summary>
        public long? OwnerId { get; set; }

        /// <summary>
        /// Идентификатор последнего редактора документа.
        /// </summary>
        public long? AuthorId { get; set; }

        /// <summary>
        /// Аватар автора документа.
        /// </summary>
        public string OwnerAvatar { get; set; }

        /// <summary>
        /// Аватар последнего редактора документа.
        /// </summary>
        public string AuthorAvatar { get; set; }

        /// <inheritdoc cref="FileDataModel.Name"/>
        public string Name { get; set; }

        /// <inheritdoc cref="FileDataModel.Description"/>
        public string Description { get; set; }

        /// <inheritdoc cref="FileDataModel.DirectoryId"/>
        public long DirectoryId { get; set; }

        /// <inheritdoc cref="FileDataModel.Timestamp"/>
        public DateTime? Timestamp { get; set; }

        /// <inheritdoc cref="FileDataModel.Timestamp"/>
        public DateTime? Date { get; set; }

        /// <summary>
        /// Статус
        /// </summary>
        public DocumentStatus Status { get; set; }

        /// <summary>
        /// Тип документа.
        /// </summary>
        public DocumentType Type { get; set; }

        /// <inheritdoc cref="FileDataModel.IsFavorite"/>
        public bool IsFavorite { get; set; }

        /// <inheritdoc cref="FileDataModel.IsRead"/>
        public bool IsRead { get; set; }

        /// <inheritdoc cref="FileDataModel.Size"/>
        public long Size { get; set; }

        /// <inheritdoc cref="FileDataModel.TotalSize"/>
        public long TotalSize { get; set; }

        /// <inheritdoc cref="FileDataModel.MimeType"/>
        public string MimeType { get; set; }

        /// <summary>
        /// Идентификатор медиа-типа документа до конвертации.
        /// </summary>
        public string OriginalMimeType { get; set; }

        /// <inheritdoc cref="FileDataModel.OfflineFileId"/>
        public long? OfflineFileId { get; set; }

        /// <inheritdoc cref="FileDataModel.Path"/>
        public DirectoryShortParent Path { get; set; }

        /// <inheritdoc cref="FileDataModel.IsShared"/>
        public bool IsShared { get; set; }

        /// <inheritdoc cref="FileDataModel.AccessType"/>
        public AccessType AccessType { get; set; }

        /// <inheritdoc cref="FileDataModel.AccessTypes"/>
        public System.Collections.Generic.List<AccessType> AccessTypes { get; set; }

        /// <inheritdoc cref="FileDataModel.IsEncrypted"/>
        public bool IsEncrypted {  get; set; }

        /// <summary>
        /// Признак того, что документ требует DLP-проверки при загрузке.
        /// </summary>
        public bool DlpScanRequired { get; set; }

        /// <summary>
        /// Итоговое состояние DLP-проверки, запущенной при загрузке документа.
        /// </summary>
        public DlpUploadStatus UploadDlpStatus { get; set; }

        /// <inheritdoc cref="FileDataModel.IsEnabledExternalLinks"/>
        public bool IsEnabledExternalLinks { get; set; }

        /// <inheritdoc cref="FileDataModel.OrderedBy"/>
        public string OrderedBy { get; set; }

        /// <summary>
        /// The user excluded this document from their own view.
        /// </summary>
        public bool IsExcludedByUser { get; set; }

        /// <summary>
        /// The user hid this document from their own view.
        /// </summary>
        public bool IsHiddenByUser { get; set; }
    }
}
