using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Request to update a profile. Its comments are in Russian, as in the rest of the file.
    /// </summary>
    public sealed class UpdateProfileRequest
    {

        public long Id { get; set; }

        /// <summary>
        /// Фамилия Имя
        /// </summary>
        public string Name { get; set; }

        public string Company { get; set; }
        public string Position { get; set; }

        public string Email { get; set; }

        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// OldPassword and NewPassword carry a password change in the same request.
        /// </summary>
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }

        public string About { get; set; }

        public string Surname { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays null rather than 0.
        /// </summary>
        public int? CustomerId { get; set; }

        /// <summary>
        /// Город
        /// </summary>
        public long? CityId { get; set; }


        public long[] InterestIds { get; set; }

        /// <summary>
        /// Роли пользоватя
        /// </summary>
        public List<Int64> Roles { get; set; }

        /// <summary>
        /// Внешний id пользователя
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Некоторая информация о пользователе
        /// </summary>
        public string Profile { get; set; }
        
        /// <summary>
        /// Номер телефона
        /// </summary>
        public string PhoneNumber { get; set; }


        /// <summary>
        /// Дополнительный номер телефона
        /// </summary>
        public string AdditionalPhoneNumber { get; set; }

        /// <summary>
        /// Пол
        /// </summary>
        public Gender Gender { get; set; }

        /// <summary>
        /// Личный адрес
        /// </summary>
        [Obsolete("Не актуально")]
        public long? FullAddress { get; set; }
        

        /// <summary>
        /// Почтовый индекс
        /// </summary>
        public string PostIndex { get; set; }

        public string Country { get; set; }

        public string Login { get; set; }

        public UserStatus Status { get; set; }

        /// <summary>
        /// Рабочий адрес
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Дополнительный email
        /// </summary>
        public string AdditionalEmail { get; set; }
    }
}
