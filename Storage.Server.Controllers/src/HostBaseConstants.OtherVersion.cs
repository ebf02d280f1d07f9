using Storage.HostBase;

namespace Storage.Server.Controllers;


public static class HostBaseConstants
{
    /// <summary>
    /// Static mutable field shared by the whole process; IsKerberos reads it on every access, so a
    /// change applies at once everywhere.
    /// </summary>
    public static EsiaType EsiaType;

    public static bool IsKerberos => EsiaType is EsiaType.Kerberos or EsiaType.KerberosShrm;

    /// <summary>
    /// Количество загружаемых документов, отдаваемых на сервер за одни запрос
    /// В случае если мы отдаем 200+, WebDAV выкидывает исключение при синхронизации
    /// </summary>
    public static int DownloadCount = 100;
}
