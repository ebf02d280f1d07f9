namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Представляет объект иерархии ФИАС (Федеральной информационной адресной системы).
    /// </summary>
    public class AddressElement : AddressElementShort
    {
        /// <summary>
        /// Глобальный уникальный идентификатор
        /// </summary>
        public string? ObjectGUID { get; set; }

        /// <summary>
        /// Уровень адресного объекта
        /// </summary>
        public int? Level { get; set; }

        /// <summary>
        /// Идентификатор типа адресного объекта (см. ФИАС)
        /// </summary>
        public int? TypeId { get; set; }

        /// <summary>
        /// Статус актуальности
        /// </summary>
        public bool IsActual { get; set; }

        /// <summary>
        /// Статус активности
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Идентификатор родительского адресного объекта
        /// </summary>
        public long ParentId { get; set; }
    }
}
