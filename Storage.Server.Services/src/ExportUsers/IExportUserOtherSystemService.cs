using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Services.ExportUsers
{
    /// <summary>
    /// Both methods return void, so a failed send can surface to the caller only as an exception.
    /// </summary>
    public interface IExportUserOtherSystemService
    {
        /// <summary>
        /// Отправляет инфо о загруженных пользователях
        /// </summary>
        void SendUsers(IEnumerable<User> users);

        /// <summary>
        /// Отправляет инфо о загруженных клиентах
        /// </summary>
        void SendCustomers(IEnumerable<Customer>  customers);
    }
}
