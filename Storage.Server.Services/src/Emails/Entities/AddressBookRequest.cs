using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using System;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос адресной книги с данными пользователя.
    /// </summary>
    public sealed class AddressBookRequestData : AddressBookRequestModel
    {
        /// <summary>
        /// Пользователь, от имени которого выполняется запрос.
        /// </summary>
        public Storage.Server.Contracts.Models.User User { get; set; }
    }

    /// <summary>
    /// Параметры запроса адресной книги.
    /// </summary>
    public class AddressBookRequestModel
    {
        /// <summary>
        /// Стартовый фильтр времени.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Идентификаторы требуемых записей.
        /// </summary>
        [JsonProperty("ids")]
        public long[] Ids { get; set; }

        /// <summary>
        /// Идентификаторы требуемых компаний.
        /// </summary>
        [JsonProperty("customerIds")]
        public int[] CustomerIds { get; set; }

        /// <summary>
        /// Устанавливается динамически в сервисе и не включается в обмен данными с клиентом.
        /// </summary>
        [JsonIgnore]
        public System.Collections.Generic.List<int> AllCustomerIds { get; set; }

        /// <summary>
        /// Устанавливается динамически в сервисе и не включается в обмен данными с клиентом.
        /// </summary>
        [JsonIgnore]
        public System.Collections.Generic.List<long> ContactIds { get; set; }

        /// <summary>
        /// Устанавливается динамически в сервисе и не включается в обмен данными с клиентом.
        /// </summary>
        [JsonIgnore]
        public System.Collections.Generic.List<long> RoleIds { get; set; }

        /// <summary>
        /// Устанавливается динамически в сервисе и не включается в обмен данными с клиентом.
        /// </summary>
        [JsonIgnore]
        public System.Collections.Generic.List<long> GroupIds { get; set; }

        /// <summary>
        /// Произвольная строка поиска.
        /// </summary>
        [JsonProperty("like")]
        public string Like { get; set; }

        /// <summary>
        /// E-mail-адрес.
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Телефон.
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Количество выбираемых записей.
        /// </summary>
        [JsonProperty("count")]
        public int? Count { get; set; }

        /// <summary>
        /// Смещение от начала списка.
        /// </summary>
        [JsonProperty("offset")]
        public int Offset { get; set; }

        /// <summary>
        /// Поле сортировки записей.
        /// </summary>
        [JsonProperty("orderField")]
        public UserSortField? OrderField { get; set; }

        /// <summary>
        /// Порядок сортировки.
        /// </summary>
        [JsonProperty("sortOrder")]
        public SortMode SortOrder { get; set; }

        /// <summary>
        /// Разрешает синтетические контакты в точном режиме поиска.
        /// </summary>
        [JsonProperty("allowSyntheticInExactMode")]
        public bool AllowSyntheticInExactMode { get; set; }

        /// <summary>
        /// Преобразует запрос контроллера в исполняемый запрос сервиса.
        /// </summary>
        /// <returns>Исполняемый запрос адресной книги.</returns>
        public AddressBookRequestData Convert()
        {
            // User is never set here, so the caller must assign it after conversion. Arrays and
            // lists are assigned by reference, not copied, so changing Ids or ContactIds on one
            // object shows up on the other. The [JsonIgnore] lists are filled in by the service.
            // Each one is carried over only if it was already set on this model before the call.
            return new AddressBookRequestData
            {
                Timestamp = Timestamp,
                Ids = Ids,
                CustomerIds = CustomerIds,
                AllCustomerIds = AllCustomerIds,
                ContactIds = ContactIds,
                RoleIds = RoleIds,
                GroupIds = GroupIds,
                Like = Like,
                Email = Email,
                Phone = Phone,
                Count = Count,
                Offset = Offset,
                OrderField = OrderField,
                SortOrder = SortOrder,
                AllowSyntheticInExactMode = AllowSyntheticInExactMode
            };
        }
    }
}
