namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Типы адресных  элементов
    /// </summary>
    public class AddressType
    {
        /// <summary>
        /// Глобальный уникальный идентификатор
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Сокращенное наименование
        /// </summary>
        public string? ShortName { get; set; }

        /// <summary>
        /// Уровень в иерархии ФИАС
        /// </summary>
        public int Level { get; set; }
    }
}
