using System.Collections.Generic;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.Services
{
  /// <summary>
  /// Сохранение новой версии документа по результатам сессии редактора.
  /// </summary>
  public interface IDocumentEditorSaveService
  {
    /// <summary>
    /// Идентификация авторов save-сессии по внесшим правки и участникам сессии.
    /// </summary>
    DocumentEditorAuthors ResolveAuthors(IEnumerable<string> changeAuthorIds, IEnumerable<string> sessionUserIds);

    /// <summary>
    /// Сохраняет новую версию документа.
    /// </summary>
    DocumentDataModel SaveVersion(DocumentEditorSaveRequest request);
  }
}
