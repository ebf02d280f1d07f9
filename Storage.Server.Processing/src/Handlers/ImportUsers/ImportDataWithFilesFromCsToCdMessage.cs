using System.Collections.Generic;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.ExportUsers;

namespace Storage.Server.Processing.Handlers.ImportUsers
{
    /// <summary>
    /// Message that carries one user's files and folders to be moved from the source store into the
    /// target store.
    /// </summary>
    public class ImportDataWithFilesFromCsToCdMessage
    {
        /// <summary>
        /// File info of users to export.
        /// </summary>
        public ExportUserInfo userInfo { get; set; }

        /// <summary>
        /// folders info to export. Include rights and parent files.
        /// </summary>
        public List<FolderExportData> FoldersInfo { get; set; }

        /// <summary>
        /// files info to export. Include rights.
        /// </summary>
        public List<ExportFileInfo> FilesInfo { get; set; }

        /// <summary>
        /// Settings with full path to export.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// CustomerId
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// If true, remove empty folders from the result, but keep the folder structure where the files are located from the root.
        /// </summary>
        public bool OnlyFiles { get; set; }
    }
}
