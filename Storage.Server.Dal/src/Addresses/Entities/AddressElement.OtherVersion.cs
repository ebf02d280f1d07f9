using System;

namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Адресный объект
    /// </summary>
    public class AddressElement
    {
        /// <summary>
        /// Глобальный уникальный идентификатор адресного объекта
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// Региональный код
        /// </summary>
        public string RegionCode { get; set; }

        /// <summary>
        /// Код адресообразующего элемента
        /// </summary>
        public string AoId { get; set; }

        /// <summary>
        /// Порядковый номер
        /// </summary>
        public int AobjectId { get; set; }

        /// <summary>
        /// Точность ввода наименования объекта
        /// </summary>
        public int AplCode { get; set; }

        /// <summary>
        /// Актуальность адресного объекта на эту дату
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Глобальный уникальный идентификатор родительского объекта (родительского по иерархии)
        /// </summary>
        public Guid? ParentObjId { get; set; }

        /// <summary>
        /// Тип адресного объекта
        /// </summary>
        public int ShortName { get; set; }

        /// <summary>
        /// Признак активности
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Статус версии
        /// </summary>
        public bool IsActual { get; set; }

        /// <summary>
        /// Тип объекта
        /// </summary>
        public AddressObjType Type { get; set; }

        /// <summary>
        /// Корень иерархии
        /// </summary>
        public Guid Path { get; set; }

        /// <summary>
        /// Имя адресного объекта
        /// </summary>
        public string Name { get; set; }
    }
}
