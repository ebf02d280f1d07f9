namespace Storage.Server.Services
{
    /// <summary>
    /// Сервис создания путей к директориям
    /// </summary>
    public interface ICreatePathService
    {
        /// <summary>
        /// Возвращает путь к файлу
        /// </summary>
        /// <returns></returns>
        string GetDocumentPath(string documentName, long folderId);

        /// <summary>
        /// Возвращает путь к папке
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        string GetPath(long folderId);
    }
}
