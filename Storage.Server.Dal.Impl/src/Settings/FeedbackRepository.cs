/*
 * Appends user feedback records to the Feedbacks table and reads them back. Save flattens the
 * FileIds array into one comma-separated column and fills in the new Id, and Get parses that
 * column back into an array.
 */
using Dapper;
using System.Linq;
using System.Data;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;
using System.Collections.Generic;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Settings
{
    public sealed class FeedbackRepository : RepositoryBase, IFeedbackRepository
    {
        public FeedbackRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }        

        /// <summary>
        /// Returns the same instance, now carrying the Id the database generated.
        /// </summary>
        public Feedback Save(Feedback entity)
        {
            System.ArgumentNullException.ThrowIfNull(entity);

            // A null FileIds array is stored as an empty string, which Get then splits into an
            // empty array rather than null.
            string fileIds = string.Empty; 

            if (entity.FileIds != null)
            {
                // Example: FileIds {4, 9} is stored as "4,9" and read back as {4, 9}.
                fileIds =  string.Join(",", entity.FileIds);
            }
                      
            // The trailing select @@identity returns the identity value just generated on this
            // connection, which ExecuteScalar converts to long for entity.Id.
            string sql = @"INSERT INTO [dbo].[Feedbacks]
           ([Title],[UserId],[Message],[ContactName]
           ,[Contact],[Ip],[Rating],[Version],[Type],[FileIds])
     VALUES
           (@Title,@UserId,@Message,@ContactName
           ,@Contact,@Ip,@Rating,@Version,@Type,@FileIds); select @@identity; ";

            using (var conn = this.GetConnection())
            {
                entity.Id = conn.ExecuteScalar<long>(sql, new
                {
                    entity.Id,
                    entity.Title,
                    entity.UserId,
                    entity.Message,
                    entity.ContactName,
                    entity.Ip,
                    entity.Rating,
                    entity.Contact,
                    entity.Version,
                    entity.Type,
                    FileIds = fileIds
                }, commandType: CommandType.Text);
            }
            return entity;
        }        

        /// <summary>
        /// The request is only checked for null; the query has no filter, so every feedback row is
        /// returned, in no specified order.
        /// </summary>
        public List<Feedback> Get(FeedbackRequest entity)
        {
            System.ArgumentNullException.ThrowIfNull(entity);

            string sql = @"SELECT [Id],[Title],[UserId],[Message],[ContactName] ,[Contact],[Ip],[Rating],[Version],[Type],[FileIds]  FROM  [dbo].[Feedbacks]"; 

            using var conn = this.GetConnection();

            // FileIds holds the comma-joined text that Save writes, so it is split back into ids.
            return conn.Query(sql, commandType: CommandType.Text).Select(x => new Feedback
            {
                Id = x.Id, Title = x.Title, UserId = x.UserId, Message = x.Message, ContactName = x.ContactName, Contact = x.Contact,
                Ip = x.Ip, Rating = x.Rating, Version = x.Version, Type = x.Type,
                FileIds = ((string)x.FileIds)?.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray(),
            }).ToList();
        }     
    }
}
