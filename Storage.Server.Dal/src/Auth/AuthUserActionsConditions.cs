using Storage.Server.Contracts;

namespace Storage.Server.Dal.Auth
{
    public sealed class AuthUserActionsConditions
    {
        /// <summary>
        /// Строка, по которой необходимо отфильтровать результат (является частью ФИО/email, что бы считалось результатом подходящим)
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Множество ИД пользователей, по которым данные должны быть отфильтрованы
        /// </summary>
        public IEnumerable<long>? UserIds { get; set; }

        /// <summary>
        /// Ограничение снизу на формируемый период
        /// </summary>
        public DateTime? DateFrom { get; set; }

        /// <summary>
        /// Ограничение сверху на формируемый период
        /// </summary>
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// Типы действий для фильтрации (или действия для анализа)
        /// </summary>
        public IEnumerable<AuthActionType>? Types { get; set; }

        /// <summary>
        /// Количество результатов
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Смещение
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Поле по которому необходимо осуществить сортировку
        /// </summary>
        public AuthUserActionsSortField SortField { get; set; }

        /// <summary>
        /// Направление сортировки
        /// </summary>
        public SortMode SortDirection { get; set; }

        /// <summary>
        /// Optional customer filter; null means no customer restriction.
        /// </summary>
        public IEnumerable<int>? CustomerIds { get; set; }
    }
}
