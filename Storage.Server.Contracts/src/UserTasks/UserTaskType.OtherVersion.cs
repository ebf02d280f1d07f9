namespace Storage.Server.Contracts.UserTasks
{
    /// <summary>
    /// Codes are grouped in ranges: 1 to 199 for storage and account jobs, 200 to 299 for export
    /// and preview jobs. Add new codes inside the matching range.
    /// </summary>
    public enum UserTaskType
    {
        /// <summary>Неопределенное значение</summary>
        Unknown = 0,

        #region 1 - 199

        ConvertDocument = 1,

        CopyDirectory = 2,

        DeleteDirectory = 3,

        MoveDirectory = 4,

        ArchiveDirectory = 5,

        /// <summary> Загрузка файла </summary>
        UploadFileToFolderStorage = 6,

        /// <summary> Загрузка файла </summary>
        UploadFileToStorage = 7,

        /// <summary> Выгрузка (загрузка) аватара User </summary>
        UploadAvatar = 8,

        /// <summary> Экспорт данных из crm.simple </summary>
        StartExportFromCs = 9,

        /// <summary> Отправка сообщения со smtp </summary>
        SendSmtpEmailMessage = 10,

        CreateArchiveDirectory = 11,

        UnarchivingFile = 12,

        /// <summary> Удаление пользователя </summary>
        DeleteUser = 13,

        /// <summary>
        /// Migration of a whole storage. MigrateFile is the per-file step.
        /// </summary>
        MigrateStorage = 14,

        /// <summary>Миграция файла между хранилищами</summary>
        MigrateFile = 15,

        /// <summary> Инициализация задачи для миграции раздела UserData в отдельное хранилище </summary>
        MigrateUserDataBatch = 16,

        /// <summary>Миграции раздела UserData одного пользователя в соответствии с правилами</summary>
        MigrateUserData = 17,

        /// <summary>Блокировка доступа пользователя</summary>
        BlockUser = 18,

        /// <summary>
        /// Placed at 100, separately from the 1 to 18 run, so that the run can grow.
        /// </summary>
        DocumentAction = 100,

        #endregion

        #region 200 - 299

        TaskExport = 200,

        /// <summary> Задача по скачиванию проекта </summary> 
        ProjectExport = 201,

        ProjectImport = 202,

        EmailPstExport = 203,

        PreviewDocument = 204,

        PreviewEmailAttachment = 205,

        #endregion
    }
}
