/*
 * Tracks which widgets each user has picked, using the WidgetUsers link table beside the Widgets
 * definitions. Get lists widgets with the user's links marked, while Add and Remove create or
 * delete one user and widget link.
 */
using System.Data;
using Npgsql;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Widgets;
using Storage.Server.Dal.Widgets.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Dal.Postgre.Impl.Widgets
{
    public sealed class WidgetRepository : RepositoryBase, IWidgetRepository
    {
        public WidgetRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }
        public List<Widget> Get(User user)
        {
            using var db = GetConnection();
            // The LEFT JOIN keeps every widget, and UserId is the user's id only where linked. For
            // example, widgets 1 and 2 with only 2 linked to user 7 give UserId null and 7.
            string query = @"SELECT w.""Id"" ,w.""Name"" ,w.""Type""  ,w.""Timestamp"" ,w.""IconId"" ,wu.""UserId""  FROM public.""Widgets"" AS w  LEFT JOIN public.""WidgetUsers"" AS wu  on wu.""WidgetId""=w.""Id"" and wu.""UserId""=:userId";
            return db.Query<Widget>(sql: query,param: new {userId = user.Id}).ToList();
        } 
        public void Add(User user,int widgetId)
        {
            using var db = GetConnection();
            // The insert runs only when the pair is absent, so repeated calls leave a single link.
            string query = @"INSERT INTO public.""WidgetUsers"" (""WidgetId"" ,""UserId"")  SELECT :WidgetId,:UserId WHERE Not exists( SELECT ""Id"" FROM public.""WidgetUsers""  where ""WidgetId""=:WidgetId AND ""UserId""=:UserId)";
            db.Execute(sql: query, param: new {UserId = user.Id, WidgetId = widgetId}, commandType: CommandType.Text);
        }
        public void Remove(User user, int widgetId)
        {
            using var db = GetConnection();
            // Deleting a pair that isn't linked affects zero rows and raises no error.
            string query = @"DELETE FROM public.""WidgetUsers"" WHERE ""WidgetId""=:WidgetId AND ""UserId""=:UserId";
            db.Execute(sql: query, param: new {UserId = user.Id, WidgetId = widgetId}, commandType: CommandType.Text);
        }
    }
}
