using System.Collections.Generic;

namespace Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Область поиска администратора.
    /// При <see cref="AllCustomers"/> = true поиск идёт по всей базе;
    /// иначе — только по перечисленным арендаторам.
    /// </summary>
    public sealed class AdminSearchScope
    {
        /// <summary>
        /// CustomerIds is read-only to the holder of this object, but the collection behind it may
        /// still change.
        /// </summary>
        public bool AllCustomers { get; set; }

        public IReadOnlyCollection<int> CustomerIds { get; set; }
    }
}
