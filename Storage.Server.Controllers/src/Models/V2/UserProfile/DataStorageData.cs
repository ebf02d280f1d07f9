namespace Storage.Server.Controllers.Models.V2.UserProfile
{
    /// <summary>
    /// Storage use against the quota, in bytes; for example 250 used of 1000 gives Percentage 25.
    /// </summary>
    public class DataStorageData
    {
        /// <summary>
        /// Процент занятости
        /// </summary>
        public int Percentage { get; set; }
        
        /// <summary>
        /// Размер квоты
        /// </summary>
        public long QuotaSize { get; set; }
        
        /// <summary>
        /// Занято пространства
        /// </summary>
        public long UsingQuotaSize { get; set; }
    }
}
