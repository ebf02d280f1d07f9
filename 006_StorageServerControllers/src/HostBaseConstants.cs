using Storage.HostBase;

namespace Storage.Server.Controllers
{
    /// <summary>
    /// Константы прикладной логики
    /// </summary>
    public static class HostBaseConstants
    {
        /// <summary>
        /// Тип активной интеграции ЕСИА
        /// </summary>
        public static EsiaType EsiaType;

        /// <summary>
        /// Признак включенной интеграции Kerberos
        /// Active Directory и Federation Service
        /// </summary>
        public static bool IsKerberos => EsiaType == EsiaType.ActiveDirectoryPriority ||
                                         EsiaType == EsiaType.ActiveDirectoryOnlyWindow;

        /// <summary>
        /// Количество документов для загрузки от пользователя
        /// </summary>
        public static int DownloadCount = 100;
    }
}
