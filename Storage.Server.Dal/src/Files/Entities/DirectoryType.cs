namespace Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Типы каталогов
    /// </summary>
    [Flags]
    public enum DirectoryType
    {
        /// <summary>
        /// Не известный тип
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Обычный каталог
        /// </summary>
        Default = 0,

        /// <summary>
        /// Общий каталог
        /// </summary>
        Public = 1,

        /// <summary>
        /// Личный каталог
        /// </summary>
        Private = 2,

        /// <summary>
        /// Каталог для организации
        /// </summary>
        Common = 4,

        /// <summary>
        /// Каталог совместного доступа
        /// </summary>
        SharedAccess = 8,

        /// <summary>
        /// Мои документы
        /// </summary>
        MyDocument = 16,

        /// <summary>
        /// Фотографии
        /// </summary>
        Photo = 32,

        /// <summary>
        /// Видео
        /// </summary>
        Video = 64,

        /// <summary>
        /// Аудио
        /// </summary>
        Audio = 128,

        /// <summary>
        /// Виртуальный каталог
        /// </summary>
        Virtual = 256,

        /// <summary>
        /// Каталог избранного
        /// </summary>
        Favorite = 512,

        /// <summary>
        /// Каталог используется в проектах
        /// </summary>
        InProject = 1024,

        /// <summary>
        /// Каталог, показывающий последние документы
        /// </summary>
        LastDocuments = 2048,

        /// <summary>
        /// Каталоги, предназначенные для хранения объектов комнат
        /// </summary>
        Rooms = 4096,

        /// <summary>
        /// Каталоги, предназначенные для хранения объектов файлового депозитария
        /// </summary>
        FileDepot = 8192,

        /// <summary>
        /// Каталоги комнат, не видимые для пользователя, предназначенные для хранения файлов комнат и прочего внутреннего функционала для хранения служебных файлов.
        /// </summary>
        Room = 16384,

        /// <summary>
        /// Корзина
        /// </summary>
        Trash = 134217728,

        /// <summary>
        /// Корзина. Объеденный "GlobalTrash = Trash | Common".
        /// </summary>
        GlobalTrash = 369098752
    }
}
