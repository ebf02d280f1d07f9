using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary> Модули системы </summary>
    public enum Modules
    {
        /// <summary> Не выбран </summary>
        None = 0,

        /// <summary> Почта</summary>
        Mail = 1,

        /// <summary> Календарь</summary>
        Calendar = 2,

        /// <summary> Диск</summary>
        Disk = 3,

        /// <summary> Администрирование</summary>
        Admin = 4,

        /// <summary> Формы </summary>
        Draw = 5,

        /// <summary> Команды </summary>
        [Obsolete("Перевод на Team")]
        Commands = 6,

        /// <summary> Платежи </summary>
        Payments = 7,

        /// <summary> Контакты</summary>
        Contacts = 8,

        /// <summary> Команды</summary>
        Team = 9,

        /// <summary> Проекты</summary>
        Projects = 10,

        /// <summary> Страницы</summary>
        Pages = 11,

        /// <summary> Опросы</summary>
        Forms = 12,

        /// <summary> Таймер: доступен всем по умолчанию (ModuleAccessService.GetUserAccess); новое значение </summary>
        Timer = 13,

        /// <summary> Каналы: доступ по умолчанию, когда включены проекты (CustomersService); новое значение </summary>
        Channels = 14,

        /// <summary> Сайт: его адрес проверяется вместе с модулями (CheckHealthService); новое значение </summary>
        Site = 15,

        /// <summary> Главная: пункт меню, доступный по своей плитке (ModuleUrlDataService); новое значение </summary>
        Home = 16,
        /// <summary> Chat (004 DocumentService/DirectoryService of another version); a new value. </summary>
        Chat = 17,

        /// <summary> External gateway: module of a recognition result saved by 009 RecognitionDocumentProcessingMessageHandler of another version when the user has no API context; a new value. </summary>
        ExternalGateway = 18
    }
}
