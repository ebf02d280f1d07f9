using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Запрос мапинга "документа + информация (<see cref="DocumentInfo"/>)" в "документ полный (<see cref="Document"/>)"
/// </summary>
public sealed class MapDocumentRequest
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User? User { get; set; }

    /// <summary>
    /// Информация по документам
    /// </summary>
    public List<DocumentInfo> DocumentInfos { get; set; }

    /// <summary>
    /// <see cref="GetDocument"/>
    /// </summary>
    public GetDocument DocumentRequest { get; set; }

    /// <summary>
    /// Тип запроса мапинга
    /// </summary>
    public MapDocumentRequestType Type { get; set; }
}
