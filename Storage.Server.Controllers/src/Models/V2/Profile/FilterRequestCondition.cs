using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Asks for the values of one filter type, paged by Offset and Count.
    /// </summary>
    public sealed class FilterRequestCondition
    {
        public FilterType Type { get; set; }
        public string Query { get; set; }

        /// <summary>
        /// Количество фильтров
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Пропуск фильтров
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Поиск по customerId (filterType=customer)
        /// </summary>
        public int? CustomerId { get; set; }
    }
}
