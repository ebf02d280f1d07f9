using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// TotalCount follows the OnlyErrors filter of the request.
    /// </summary>
    public sealed class UserDataMigrationPairReportResponse
    {
        /// <summary>
        /// Для фильтра "только ошибки" — число файлов с ошибочным исходом.
        /// </summary>
        public int TotalCount { get; set; }

        public List<UserDataMigrationPairReportItem> Items { get; set; }
    }
}
