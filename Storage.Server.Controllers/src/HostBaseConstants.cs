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
        public static bool IsKerberos => EsiaType == EsiaType.kerberos ||
                                         EsiaType == EsiaType.kerberosOnly || EsiaType == EsiaType.kerberosonly;

        /// <summary>
        /// Количество документов для загрузки от пользователя
        /// </summary>
        public static int DownloadCount = 100;
    }
}
