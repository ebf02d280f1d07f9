namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Представляет объект иерархии ФИАС (Федеральной информационной адресной системы).
    /// </summary>
    public class AddressElementShort
    {
        /// <summary>
        /// Уникальный уникальный идентификатор
        /// </summary>
        public long ObjectId { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Почтовый индекс
        /// </summary>
        public string? PostIndex { get; set; }
    }
}
