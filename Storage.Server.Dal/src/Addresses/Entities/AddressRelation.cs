namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Представляет отношение объекта иерархии ФИАС (Федеральной информационной адресной системы).
    /// </summary>
    public class AddressRelation
    {
        /// <summary>
        /// Уникальный идентификатор.
        /// </summary>
        public long ObjectId { get; set; }

        /// <summary>
        /// Идентификатор родительского. 
        /// </summary>
        public long ParentId { get; set; }

        /// <summary>
        /// Тип адресного объекта.
        /// </summary>
        public AddressObjType ObjectType { get; set; }
    }
}
