using Dapper;
using Storage.Server.Dal.Licenses;
using System.Data;

namespace Storage.Server.Dal.Impl.Licenses
{
    public sealed partial class LicenseRepository
    {
        private const string SelectCode = "SELECT [Id],[Code],[OwnerId],[CustomerId],[ProductType],[AvailableActivations],[UsageCount] FROM [dbo].[LicenseCodes] with(nolock)";

        /// <summary>
        /// Every licence code of the owner.
        /// </summary>
        public List<LicenseCode> GetCodes(long ownerId)
        {
            using var con = GetConnection();
            return con.Query<LicenseCode>(SelectCode + " WHERE [OwnerId]=@id", new { id = ownerId }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// A licence code of the owner for the product (any product when none is given), or null.
        /// </summary>
        public LicenseCode GetByUserId(long id, string productType)
        {
            var sql = SelectCode + " WHERE [OwnerId]=@id" + (string.IsNullOrWhiteSpace(productType) ? string.Empty : " AND [ProductType]=@productType");
            using var con = GetConnection();
            return con.Query<LicenseCode>(sql, new { id, productType }, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Stores the code unless a row with the same code exists; the new Id is set on the item,
        /// 0 when the code was there already.
        /// </summary>
        public LicenseCode Save(LicenseCode item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            const string sql = @"INSERT INTO [dbo].[LicenseCodes] ([Code],[OwnerId],[CustomerId],[ProductType],[AvailableActivations],[UsageCount])
                                 OUTPUT INSERTED.[Id]
                                 SELECT @Code,@OwnerId,@CustomerId,@ProductType,@AvailableActivations,@UsageCount
                                 WHERE NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LicenseCodes] WHERE [Code]=@Code)";

            using var con = GetConnection();
            item.Id = con.ExecuteScalar<long>(sql, new
            {
                item.Code,
                item.OwnerId,
                item.CustomerId,
                item.ProductType,
                item.AvailableActivations,
                item.UsageCount
            }, commandType: CommandType.Text);
            return item;
        }

        /// <summary>
        /// The licence code row with this code, or null.
        /// </summary>
        public LicenseCode GetByCode(string code)
        {
            using var con = GetConnection();
            return con.Query<LicenseCode>(SelectCode + " WHERE [Code]=@code", new { code }, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Counts one more use of the code; returns the number of rows changed.
        /// </summary>
        public int Activate(string code)
        {
            using var con = GetConnection();
            return con.Execute("UPDATE [dbo].[LicenseCodes] SET [UsageCount]=[UsageCount]+1 WHERE [Code]=@code", new { code }, commandType: CommandType.Text);
        }
    }
}
