using System;
using System.IO;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Сущность для загрузки файла по частям
    /// </summary>
    public sealed class DocumentPartialContainer
    {
        /// <summary>
        /// Путь до файла
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Последнее время записи
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Поток в файл
        /// </summary>
        public FileStream Stream { get; set; }
    }
}
