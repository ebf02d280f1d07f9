/*
 * Stores and reads project attachments in PostgreSQL through Dapper, each method opening its own
 * connection from the base class and disposing it when done. Reads share one SELECT that joins
 * each attachment to its file row for MIME type and size. Save inserts only when no row has the
 * same hash and then reads back the id of the row holding that hash, so saving a duplicate yields
 * the existing id. Deletes work by id, by project, or by entity id and type.
 */
using System.Collections.Generic; 
using System.Linq; 
using Dapper;
using Npgsql;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers; 
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;  
using Storage.Server.Dal.Projects;

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectAttachmentRepository : RepositoryBase, IProjectAttachmentRepository
    {
        /// <summary>
        /// Because of the inner join, an attachment whose FileId has no matching Files row is left
        /// out of every read built on this query.
        /// </summary>
        private const string Select =
            "SELECT pa.\"Id\",pa.\"EntityId\",pa.\"FileId\",pa.\"EntityType\",pa.\"OwnerId\",pa.\"Name\",pa.\"Hash\",pa.\"ProjectId\",pa.\"Timestamp\",pa.\"Type\", f.\"MimeType\",f.\"Size\", pa.\"PreviewFileId\"  FROM public.\"ProjectAttachments\" pa  INNER JOIN public.\"Files\" f ON f.\"Id\"=pa.\"FileId\"";

        public ProjectAttachmentRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.StorageServerConnection)
        {
        }  

        public List<ProjectAttachment> GetByProjectId(long id)
        {
            var where = SqlHelper.GetWhere(new List<string> {"pa.\"ProjectId\" =:id"}, " AND ");
            var sql = Select + " " + where;
            using var connection = GetConnection();
            return connection.Query<ProjectAttachment>(sql, new {id}).ToList();
        }


        public ProjectAttachment Save(ProjectAttachment item)
        {
            if (item == null)
            {
                throw new System.ArgumentNullException(nameof(item));
            }

            // The first statement inserts only if no row anywhere has the same Hash, whatever its
            // project; the second reads the Id of the row with that Hash, which is either the one
            // just inserted or the one already there.
            var sql =
                "INSERT INTO public.\"ProjectAttachments\"  (\"ProjectId\",\"EntityId\",\"FileId\",\"EntityType\",\"OwnerId\",\"Name\",\"Hash\",\"Type\", \"PreviewFileId\") " +
                "SELECT :ProjectId,:EntityId,:FileId,:EntityType,:OwnerId,:Name,:Hash,:Type,  :PreviewFileId " +
                " WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"ProjectAttachments\" AS c " +
                " WHERE c.\"Hash\"=:Hash);  SELECT \"Id\" FROM public.\"ProjectAttachments\" AS c  " +
                " WHERE c.\"Hash\"=:Hash;";
            using var connection = GetConnection();
            // An empty hash is derived from entity id, entity type and file id, so attaching the
            // same file to the same entity twice maps to one row; for example EntityId 5 and
            // FileId 12 hash the text "5_", the enum's name, then "_12".
            if (string.IsNullOrEmpty(item.Hash))
            {
                item.Hash = StringHelper.GetSha1Hash(item.EntityId + "_" + item.EntityType + "_" + item.FileId);
            }

            // The Id comes from the trailing SELECT; the enum fields are sent as their int values.
            item.Id = connection.ExecuteScalar<long>(sql, new
            {
                item.FileId,
                item.Hash,
                item.EntityId,
                item.Id,
                item.Name,
                EntityType = (int) item.EntityType,
                item.OwnerId,
                ProjectId = item.ProjectId,
                Type = (int) item.Type,
                item.PreviewFileId
            });
            return item;
        }
        public void UpdatePreviewField(long id, long previewFileId)
        {
            var sql =
                "UPDATE public.\"ProjectAttachments\" SET \"PreviewFileId\"=:PreviewFileId  WHERE \"Id\"=:Id; "; 
            using var connection = GetConnection();
            // Changes nothing when no row has this id.
            connection.Execute(sql, new
            {
                Id = id,
                PreviewFileId =previewFileId
            }); 
        }

        public List<ProjectAttachment> GetByEntity(List<long> entityIds, EntityTypes entityType)
        {
            // Returns early because an empty IN () list is not valid SQL; the ids are numbers
            // joined into the statement text, while the entity type stays a parameter.
            if (entityIds == null || entityIds.Count == 0)
            {
                return new List<ProjectAttachment>(0);
            }

            var sql = Select + " WHERE pa.\"EntityId\" IN (" + string.Join(",", entityIds) +
                      ") AND pa.\"EntityType\"=:entityType; ";
            using var connection = GetConnection();
            var request = new {entityType = (int) entityType};
            return connection.Query<ProjectAttachment>(sql, request).ToList();
        }

        public ProjectAttachment GetById(long entityId)
        {
            var where = Select + " WHERE pa.\"Id\"=:id";
            using var connection = GetConnection();
            // Returns null when no attachment has this id or when its file row is missing.
            return connection.Query<ProjectAttachment>(where, new {id = entityId}).FirstOrDefault();
        }

        public void Delete(long id)
        { 
            using var connection = GetConnection();
            connection.Execute("DELETE FROM public.\"ProjectAttachments\" WHERE \"Id\"=:id", new {id});
        }

        public void DeleteByProjectId(long id)
        {
            using var connection = GetConnection();
            connection.Execute("DELETE FROM public.\"ProjectAttachments\" WHERE \"ProjectId\"=:id", new {id});
        }

        /// <summary>
        /// Removes every attachment of one entity, whatever project it belongs to.
        /// </summary>
        public void Delete(long entityId, EntityTypes entityType)
        {
            var request = new
            {
                entityId = entityId,
                entityType = (int) entityType
            };
            const string sql = "DELETE FROM public.\"ProjectAttachments\"  WHERE \"EntityId\"=:entityId AND \"EntityType\"=:entityType";
            using var connection = GetConnection();
            connection.Execute(sql, request);
        }
    }
}
