/*
 * Stores payment orders in the Payments table and per-user payment details in UserPaymentDetails
 * through Dapper, and each method opens and disposes its own connection. Save(PaymentOrder) picks
 * insert or update from the item's Id and writes the resulting key back onto the same instance.
 * Save(PaymentDetails) first calls GetPaymentDetailsId to decide between insert and update, keyed
 * by user. The remaining getters append a single parameterised WHERE clause to the shared Select
 * prefix.
 */
using Storage.Server.Contracts.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Payments.Models;
using Storage.Server.Contracts.Payments.Repositories;

using Storage.Server.Contracts.Payments.Entities;
using PaymentDetails = Storage.Server.Contracts.Payments.Entities.PaymentDetails;

namespace Storage.Server.Dal.Impl.Payments
{
    public sealed class PaymentOrderRepository : RepositoryBase, IPaymentOrderRepository
    {
        /// <summary>
        /// This is the shared prefix for every getter, which each appends a space and a WHERE
        /// clause to. SELECT * leaves Dapper to map columns onto PaymentOrder properties by name.
        /// </summary>
        private static readonly string Select = "SELECT * FROM [dbo].[Payments]";

        public PaymentOrderRepository() : base(ConstsRepositories.StorageServerConnection)
        {

        }

        /// <summary>
        /// Сохранить платеж
        /// </summary>
        /// <param name="item">Платеж</param>
        /// <returns>Платеж</returns>
        public PaymentOrder Save(PaymentOrder item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            // The insert omits Id, and the trailing select @@identity returns the identity value
            // just generated, so ExecuteScalar below can assign the new key to item.Id.
            var query = @"INSERT INTO [dbo].[Payments] ([Json],[Description],[Status],[Amount],[OrderId],[ExternalId],[Type],[Url],[UserId],[ConfirmationToken]) 
                                               VALUES(@Json,@Description,@Status,@Amount,@OrderId,@ExternalId,@Type,@Url,@UserId,@ConfirmationToken) ;
                                        select @@identity;";

            // An Id greater than zero selects the update, and zero or negative inserts a new row.
            // The update leaves Json, OrderId and UserId as stored, and SELECT @id echoes the key,
            // so an item with Id 42 updates row 42 and keeps Id 42.
            if (item.Id > 0)
            {
                query = @"UPDATE [dbo].[Payments] 
                            SET [ConfirmationToken]=@ConfirmationToken,[Description]=@Description,[Status]=@Status,[Amount]=@Amount,[ExternalId]=@ExternalId,[Type]=@Type,[Url]=@Url
                        WHERE [Id]=@id; SELECT @id";
            }

            using (var cnn = this.GetConnection())
            {
                // One parameter object serves both statements. Status is cast to int so the enum
                // is stored as its numeric value.
                item.Id = cnn.ExecuteScalar<int>(query, new
                {
                    item.UserId,
                    item.Amount,
                    item.Url,
                    item.Description,
                    item.ExternalId,
                    id = item.Id,
                    item.OrderId,
                    Status = (int)item.Status,
                    item.Type,
                    item.ConfirmationToken,
                    item.Json
                });
            }

            return item;
        }

        public PaymentDetails Save(PaymentDetails item) 
        {
			ArgumentNullException.ThrowIfNull(item, nameof(item));

			// A non-null result means the user already has a details row, so the statement
			// switches to an update keyed by UserId. The lookup and the write use separate
			// connections.
			var toment = GetPaymentDetailsId(item.UserId);
			var value = item.Json;
			var query = @"INSERT INTO [dbo].[UserPaymentDetails] ([UserId],[Value]) VALUES(@UserId,@Value)";

			if (toment != null)
			{
				//update
				query = @"UPDATE [dbo].[UserPaymentDetails] SET [Value]=@Value where [UserId]=@userId";
			}
                


			using (var cnn = GetConnection())
			{
				cnn.Execute(query, new
				{
					UserId = item.UserId,
					Value = value
				});
			}

            // Returns the same instance that was passed in, unchanged.
            return item;
		}

		/// <summary>
		/// Returns a new PaymentDetails holding only UserId and Json (taken from Value) from the
		/// first matching row, or null when the user has none. Timestamp is read but not copied.
		/// </summary>
		public PaymentDetails? GetPaymentDetailsId(int userId) 
        {
            

			var where = $" WHERE [UserId]=@userId";
			var query = $@"SELECT TOP 1 [UserId],[Value],[Timestamp] 
						FROM [dbo].[UserPaymentDetails] {where}";

			using (var cnn = GetConnection())
            {
				var item = cnn.Query<PaymentDetailsModel>(query, new { userId }).FirstOrDefault();
				if (item != null)
				{
					return new PaymentDetails()
					{
                        UserId = item.UserId,
                        Json = item.Value
					};
				}
					
                return null;
			}
                
             
        }

        /// <summary>
        /// Получить платежи по пользователю
        /// </summary>
        /// <param name="userId">Id</param>
        /// <param name="status">Статус платежа</param>
        /// <returns>Платежи</returns>
        public List<PaymentOrder> GetByUserId(int userId, PaymentStatus? status = null)
        {
            // The status filter is added only when a status is given, so a null status returns the
            // user's payments in every status. The status parameter is passed either way.
            var where = $" WHERE [UserId]=@userId";

            if (status != null)
            {
                where += " AND [Status] =@status";
            }

            var query = Select + " " + where;

            using (var cnn = this.GetConnection())
            {
                return cnn.Query<PaymentOrder>(query, new { userId, status }).ToList();
            }
        }

        /// <summary>
        /// Получить платежи по статусу
        /// </summary>
        /// <param name="status">Статус платежа</param>
        /// <returns>Платежи</returns>
        public List<PaymentOrder> GetByStatus(PaymentStatus status)
        {
            // Status is passed as a named parameter, so Dapper sends the enum's underlying numeric
            // value.
            var where = @" WHERE [Status] =@status";
            var query = Select + " " + where;

            using (var cnn = this.GetConnection())
            {
                return cnn.Query<PaymentOrder>(query, new { status }).ToList();
            }
        }

        /// <summary>
        /// Получить платеж
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Платеж</returns>
        public PaymentOrder? GetId(long id)
        {
            var where = @" WHERE [Id]=@id";
            var query = Select + " " + where;

            using (var cnn = this.GetConnection())
            {
                // FirstOrDefault yields null when no row matches. With no ORDER BY, if several
                // rows matched, which one comes back is not defined.
                return cnn.Query<PaymentOrder>(query, new { id }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Получить платеж
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Платеж</returns>
        public PaymentOrder? GetByExternalId(string id)
        {
            var where = @" WHERE [ExternalId]=@ExternalId";
            var query = Select + " " + where;

            using (var cnn = this.GetConnection())
            {
                // The string parameter is matched exactly against ExternalId. If nothing matches,
                // the method returns null.
                return cnn.Query<PaymentOrder>(query, new { ExternalId = id }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Получить платеж
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Платеж</returns>
        public PaymentOrder? GetByOrderId(string id)
        {
            var where = @" WHERE [OrderId]=@OrderId";
            var query = Select + " " + where;

            using (var cnn = this.GetConnection())
            {
                // Same lookup pattern as GetByExternalId, but keyed on OrderId. If nothing
                // matches, the method returns null.
                return cnn.Query<PaymentOrder>(query, new { OrderId = id }).FirstOrDefault();
            }
        }

    }
}
