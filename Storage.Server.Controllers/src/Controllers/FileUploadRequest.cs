using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Запрос загрузки файла
/// </summary>
public sealed class FileUploadRequest
{
    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long? DocumentId { get; set; }

    /// <summary>
    /// Идентификатор директории
    /// </summary>
    public long? DirectoryId { get; set; }

    /// <summary>
    /// Uid директории
    /// </summary>
    public string DirectoryUid { get; set; }

    /// <summary>
    /// Тип директории
    /// </summary>
    public DirectoryType? DirectoryType { get; set; }

    /// <summary>
    /// Модификатор доступа к файлу
    /// </summary>
    public FileAccessModifier? FileAccessModifier { get; set; }

    /// <summary>
    /// Файл
    /// </summary>
    public IFormFile File { get; set; }
}

/// <summary>
/// Запрос на копирование документов
/// </summary>
public sealed class DocumentCopyRequestModel
{
    /// <summary>
    /// Идентификаторы документов
    /// </summary>
    public List<long> Ids { get; set; }

    /// <summary>
    /// Новое имя документа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Директория назначения
    /// </summary>
    public long? ToDirectoryId { get; set; }
}

/// <summary>
/// Запрос на очистку версий 
/// </summary>
public sealed class DocumentDeleteVersionModel
{
    /// <summary>
    /// Сколько последних версий оставить
    /// </summary>
    public int? KeepLastVersionCount { get; set; }
    /// <summary>
    /// Идентификаторы файлов
    /// </summary>
    public long[] FileIds { get; set; }

    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long? DocumentId { get; set; }
}

/// <summary>
/// Запрос на массовое изменение документов
/// </summary>
public sealed class MassDocumentRequest
{ 
    /// <summary>
    /// Идентификаторы документов
    /// </summary>
    public long[] Ids { get; set; }

    /// <summary>
    /// Идентификатор директории назначения
    /// </summary>
    public long? ToDirectoryId { get; set; }

        /// <summary>
        /// Идентификаторы пользователей
        /// </summary>
        public List<long> ToUserIds { get; set; }
        /// <summary>
        /// Идентификаторы ролей 
        /// </summary>
        public List<long> ToRoleIds { get; set; }

    /// <summary>
    /// Уровень доступа
    /// </summary>
    public AccessType? AccessType { get; set; }

    /// <summary>
    /// Отправить ли уведомление о новом документе
    /// </summary>
    public bool Notify { get; set; }

    /// <summary>
    /// Рекурсивно ли перемещать
    /// </summary>
    public bool? Recursive { get; set; }


    /// <summary>
    /// Игнорировать кэш
    /// </summary>
    public bool IgnoreCache { get; set; }
}
