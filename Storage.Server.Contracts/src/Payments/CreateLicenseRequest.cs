/*
 * Two sealed transport types. The request carries a SKU, a quantity, a start date, customer email,
 * phone and name, and an integer license type. The result carries a data string with a file name.
 */
using System;

namespace Storage.Server.Contracts.Payments
{
    public sealed class CreateLicenseRequest
    {
        public string sku { get; set; }
        public int quantity { get; set; }
        public DateTime startDate { get; set; }
        public string customerEmail { get; set; }
        public string customerPhone { get; set; }
        public string customerName { get; set; }
        /// <summary>
        /// Тип лицензии
        /// </summary>
        public int type { get; set; }
    }

    public sealed class CreateLicenseResult
    {
        public string Data { get; set; }
        public string FileName { get; set; }
    }
}
