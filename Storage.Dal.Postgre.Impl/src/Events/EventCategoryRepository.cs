/*
 * Manages per-user event categories in "EventCategories" and copies the template categories, rows
 * with a NULL UserId, to a given user. Save inserts when Id is 0; otherwise it updates only a row
 * owned by the same user, and reads filter by UserId. Delete first resets the category reference
 * in two event tables and then removes the category, all in one batch. Copy reads templates
 * through GetPatterns and stores each one through Save.
 */
using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;

namespace Storage.Dal.Postgre.Impl.Events;

public sealed class EventCategoryRepository : RepositoryBase, IEventCategoryRepository
{
    public EventCategoryRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    { }

    public EventCategory Save(EventCategory data)
    {
        ArgumentNullException.ThrowIfNull(data, nameof(data));
        // A category saved without a user would be a NULL-UserId row, which GetPatterns would then
        // treat as a template.
        if (!data.UserId.HasValue)
            throw new ArgumentException("Category must have userId");
        // The insert goes through SELECT ... WHERE NOT EXISTS on the given Id. Save reaches it
        // only when Id is 0, so the guard matters only if a row with Id 0 exists.
        const string query =
            @"INSERT INTO public.""EventCategories""
							   (""Name""
						       ,""IconId""
							   ,""Order"", ""Color"",""CustomerId"",""UserId"")
						 SELECT
							    :Name
							   ,:IconId
							   ,:Order,:Color,:CustomerId,:userId WHERE NOT EXISTS(SELECT c.""Id"" FROM public.""EventCategories"" as c WHERE c.""Id""=:Id )  RETURNING ""Id"";";
        var param = new
        {
            data.Id,
            data.Name,
            data.Color,
            data.Order,
            data.IconId,
            data.CustomerId,
            data.UserId
        };
        using var con = GetConnection();
        if (data.Id == 0)
        {
            data.Id = con.ExecuteScalar<int>(query, param);
            return data;
        }

        // Because of the UserId condition, updating another user's category changes no row and
        // raises no error; UserId itself is never changed.
        const string updateQuery =
            @"UPDATE public.""EventCategories""
										  SET ""Name""=:Name, ""Color""=:Color, ""Order""=:Order, ""IconId""=:IconId, ""CustomerId""=:CustomerId
										  WHERE ""Id""=:Id AND ""UserId""=:userId;";
        con.Execute(updateQuery, param);
        return data;
    }

    public List<EventCategory> Get(long userId)
    {
        var param = new { userId = userId };
        const string query =
            @"SELECT ""Id"", ""Name"", ""Color"", ""Order"", ""IconId"", ""Timestamp"", ""CustomerId"", ""UserId""
								FROM public.""EventCategories""
								WHERE ""UserId""=:userId
								ORDER BY ""Id""";
        using var con = GetConnection();
        return con.Query<EventCategory>(query, param).ToList();
    }

    public EventCategory Get(long id, long userId)
    {
        // Id and userId are written into the SQL text, and QueryFirstOrDefault returns the default
        // value when no category matches.
        var query = $@"SELECT ""Id""
						  ,""Name""
						  ,""Order""
						  ,""IconId"" ,""Color""
						  ,""Timestamp"",""CustomerId"", ""UserId""
					  FROM public.""EventCategories"" WHERE ""Id""={id} AND ""UserId""={userId} LIMIT 1";
        using var con = GetConnection();
        var rez = con.QueryFirstOrDefault<EventCategory>(query);

        return rez;
    }

    /// <summary>
    /// Resets the category on events to 0 only when the category belongs to the given user.
    /// </summary>
    public void Delete(long categoryId, long userId)
    {
        // The two UPDATEs must run before the DELETE because their EXISTS check needs the category
        // row. After the delete they would match nothing, and events would keep pointing at a
        // removed Id.
        const string query =
            @"UPDATE public.""EventDetails"" SET ""CategoryId""=0 WHERE ""CategoryId""=:id AND EXISTS(SELECT 1 FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId);
UPDATE public.""EventCustomization"" SET ""CategoryId""=0 WHERE ""CategoryId""=:id AND EXISTS(SELECT 1 FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId);
DELETE FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId;
";
        var param = new { id = categoryId, userId = userId };
        using var con = GetConnection();
        con.Execute(query, param);
    }

    public void Copy(User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        // Each template becomes a new category with Id 0, so Save inserts it. Its name is
        // localized to user.Culture, and CustomerId is not copied.
        var patterns = GetPatterns();
        foreach (var cat in patterns)
        {
            cat.UserId = user.Id;
            var category = new EventCategory
            {
                UserId = user.Id,
                Color = cat.Color,
                IconId = cat.IconId,
                Name = CalendarDataTexts.LocalizeCategoryName(cat.Name, user.Culture),
                Order = cat.Order
            };
            this.Save(category);
        }
    }

    private List<EventCategory> GetPatterns()
    {
        // Id is not selected, so template objects carry the default Id.
        const string query =
          @"SELECT ""Name"", ""Color"", ""Order"", ""IconId"", ""Timestamp"", ""UserId"" FROM public.""EventCategories"" WHERE ""UserId"" IS NULL;";
        using var con = GetConnection();
        return con.Query<EventCategory>(query, buffered: true).ToList();
    }
}
