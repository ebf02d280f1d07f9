/*
 * Builds PostgreSQL SQL fragments that limit queries to entities a user may access, plus helpers
 * that turn clause lists into WHERE, joined or ORDER BY text. Access comes through three paths:
 * role grants in RoleAccessRights, personal grants in UserAccessRights, and directory ownership
 * for two entity types. Both grant paths drop entities listed for the user in UserAccessExcludes.
 * The clause-list builders return alternatives, and the public wrappers OR them inside parentheses
 * for a query whose target table is aliased as entity by default. An empty string or list means no
 * restriction at all.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace Storage.Dal.Postgre.Impl
{
    public static class SqlHelper
    {
        /// <summary>
        /// Раздача прав
        /// </summary>
        /// <param name="user"></param>
        /// <param name="entityTypes"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static List<string> GetConditionRightsExists(this User user, EntityTypes entityTypes, string field = "entity.\"Id\"")
        {
            // Stays empty, and so imposes no filter, when user is null.
            var condition = new List<string>();
            if (user != null)
            {
                //Есть связь с ролью
                if (user.Roles?.Count > 0)
                {
                    // The nested if has no braces. For any entity type except Метаданные, a user
                    // holding an Администратор or Автоадминистратор role gets an empty list,
                    // meaning unrestricted. For Метаданные, admins still go through the role and
                    // personal checks.
                    if(entityTypes!= EntityTypes.Метаданные)
                    if (user.Roles.Any(x => x.Type == RoleType.Администратор || x.Type == RoleType.Автоадминистратор))
                        return condition;

                    // Role ids are inlined as a comma list, so roles 3 and 7 give IN (3,7). The
                    // Count > 0 check above keeps this list from being empty.
                    var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
                    //Ограничения 
                    //Если есть ограничения по сертификатам то мопровера должна быть строже (не сравнивать с Rights.None, так как там могут быть коды сертификатов)
                    condition.Add($"EXISTS (" +
                        $"SELECT rar.\"EntityId\" " +
                        $"FROM public.\"RoleAccessRights\" rar " +
                        $" WHERE rar.\"EntityId\"={field} AND rar.\"EntityType\"={(int)entityTypes} AND rar.\"RoleId\" IN ({roleIds}) AND rar.\"Type\">{-4096} " +
                        $"      AND NOT EXISTS ( " +
                        $"          SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
                        $"          WHERE uae.\"EntityId\" = rar.\"EntityId\" " +
                        $"            AND uae.\"UserId\" = {user.Id} " +
                        $"            AND uae.\"EntityType\" = {(int)entityTypes} " +
                        $"      ) " +
                        $")");

                }
                // Owners of a DocumentDirectories row whose Id equals field see Область_применения
                // and Средство_хранения entities without any grant. UserAccessExcludes is not
                // consulted on this path.
                if (entityTypes is EntityTypes.Область_применения or EntityTypes.Средство_хранения)
                {
                    condition.Add($"EXISTS (" +
                        $"SELECT dd.\"Id\" " +
                        $"FROM public.\"DocumentDirectories\" dd " +
                        $" WHERE dd.\"Id\"={field} AND " +
                        $" dd.\"OwnerId\"={user.Id}" +
                        $")");

                }
                //Персональные права
                condition.Add($"EXISTS (" +
                        $"SELECT uar.\"EntityId\" " +
                        $"FROM public.\"UserAccessRights\" uar " +
                        $" WHERE uar.\"EntityId\"={field} AND uar.\"EntityType\"={(int)entityTypes} AND uar.\"UserId\"={user.Id} AND uar.\"Type\">{-4096} " +
                        $"      AND NOT EXISTS ( " +
                        $"          SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
                        $"          WHERE uae.\"EntityId\" = uar.\"EntityId\" " +
                        $"            AND uae.\"UserId\" = {user.Id} " +
                        $"            AND uae.\"EntityType\" = {(int)entityTypes} " +
                        $"      ) " +
                        $") ");

            }
            // Clauses are alternatives, so a non-admin user with roles asking for
            // Средство_хранения gets three of them, and callers join them with OR.
            return condition;
        }

        /// <summary>
        /// Returns subquery text listing entity ids granted to the user personally and, when the
        /// user has roles, through those roles, minus excluded ids. The text uses the :userId and
        /// :type named placeholders, which the caller must bind.
        /// </summary>
        public static string GetSharedEntityIds(this User user, DynamicParameters p)
        {
            if (user == null)
            {
                // A null user yields empty text instead of a subquery.
                return string.Empty;
            }

            // The doubled braces survive interpolation as a literal {0}, which string.Format below
            // fills. The -4096 bound is already inlined by then, so no other braces remain in the
            // text.
            var conditionValue = $"SELECT DISTINCT ua.\"EntityId\" FROM public.\"UserAccessRights\" AS ua " +
                                 $" WHERE ua.\"UserId\" = :userId AND ua.\"EntityType\"=:type " +
                                 $" AND ua.\"Type\">{-4096} " +
                                 $"AND NOT EXISTS (" +
                                 $"  SELECT 1 FROM public.\"UserAccessExcludes\" AS uae" +
                                 $"  WHERE uae.\"EntityId\" = ua.\"EntityId\" AND uae.\"UserId\" = :userId AND uae.\"EntityType\" = :type " +
                                 $") {{0}} ";

            if (user.Roles.FastAny())
            {
                var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
                // UNION removes duplicates, so an id granted both personally and through a role
                // appears once.
                conditionValue = string.Format(conditionValue, $" UNION SELECT DISTINCT ra.\"EntityId\" FROM public.\"RoleAccessRights\" AS ra " +
                                                               $" WHERE ra.\"RoleId\" IN({roleIds}) AND ra.\"EntityType\"=:type" +
                                                               $" AND ra.\"Type\">{-4096} " +
                                                               $"AND NOT EXISTS ( " +
                                                               $" SELECT 1 FROM public.\"UserAccessExcludes\" AS uae " +
                                                               $" WHERE uae.\"EntityId\" = ra.\"EntityId\" AND uae.\"UserId\" = :userId AND uae.\"EntityType\" = :type " +
                                                               $") ");
            }
            else
            {
                // Without roles the placeholder must still be replaced, or a raw {0} would remain
                // in the SQL.
                conditionValue = string.Format(conditionValue, "");
            }

            return conditionValue;
        }

        /// <summary>
        /// Погоня за индексом типа, возможно избыточно
        /// </summary>
        /// <param name="user"></param>
        /// <param name="entityTypes"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        private static List<string> GetConditionRightsIds(this User user, EntityTypes entityTypes, string field = "entity.\"Id\"")
        {
            // Same access paths as GetConditionRightsExists but expressed as IN lists, and with no
            // admin shortcut or ownership path.
            var condition = new List<string>();
            // A null user gives an empty list; otherwise the personal clause is always added.
            if (user != null)
            {
                //Есть связь с ролью
                if (user.Roles?.Count > 0)
                {
                    var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
                    //Ограничения 
                    //Если есть ограничения по сертификатам то проверка должна быть строже (не сравнивать с Rights.None, так как там могут быть коды сертификатов)
                    condition.Add($"entity.\"Id\" IN (" +
                        $"SELECT rar.\"EntityId\" " +
                        $"FROM public.\"RoleAccessRights\" AS rar " +
                        $" WHERE rar.\"EntityId\"={field} AND rar.\"EntityType\"={(int)entityTypes} AND rar.\"RoleId\" IN ({roleIds}) AND rar.\"Type\">{-4096} AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae WHERE uae.\"EntityId\" = rar.\"EntityId\" AND uae.\"UserId\" = {user.Id} AND uae.\"EntityType\" = {(int)entityTypes})" +
                        $")");


                }
                //Персональные права
                condition.Add($"entity.\"Id\" IN (" +
                        $"SELECT uar.\"EntityId\" " +
                        $"FROM public.\"UserAccessRights\" AS  uar " +
                        $" WHERE uar.\"EntityId\"={field} AND uar.\"EntityType\"={(int)entityTypes} AND uar.\"UserId\"={user.Id} AND uar.\"Type\">{-4096} AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae WHERE uae.\"EntityId\" = uar.\"EntityId\" AND uae.\"UserId\" = {user.Id} AND uae.\"EntityType\" = {(int)entityTypes})" +
                        $")");


            }


            return condition;
        }

        /// <summary>
        /// Ограничения по правам
        /// </summary>
        /// <param name="request"></param>
        /// <param name="entityTypes"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string GetConditionAccessRightsExists(this GetWithAccessRights request, EntityTypes entityTypes, string field = "entity.\"Id\"")
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A null User passes through and yields an empty list, and so an empty string.
            var condition = GetConditionRightsExists(request.User, entityTypes, field);
            if (condition.FastAny())
            {
                // Three clauses A, B and C become "(A OR B OR C)". The parentheses keep the OR
                // group intact when it is ANDed with other conditions.
                return $"({string.Join(" OR ", condition)})";
            }
            return string.Empty;
        }



        /// <summary>
        /// Ограничения по правам
        /// </summary>
        /// <param name="request"></param>
        /// <param name="entityTypes"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string GetConditionAccessRights(this GetWithAccessRights request, EntityTypes entityTypes, string field = "entity.\"Id\"")
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.User == null)
            {
                return string.Empty;
            }
            // Always passes entity."Id" as the column, so the outer query must alias its table as
            // entity.
            var condition = GetConditionRightsIds(request.User, entityTypes, "entity.\"Id\"");
            if (condition.FastAny())
            {
                return $"({string.Join(" OR ", condition)})";
            }
            return string.Empty;
        }

        /// <summary>
        /// Ограничения по правам
        /// </summary>
        /// <param name="request"></param>
        /// <param name="entityTypes"></param>
        /// <returns></returns>
        public static string GetConditionAccessRightsExists(this User request, EntityTypes entityTypes)
        {
            // Unlike the request overload, this one does not reject a null user; a null user
            // simply yields an empty string.
            var condition = GetConditionRightsExists(request, entityTypes, "entity.\"Id\"");
            if (condition.FastAny())
            {
                return $"({string.Join(" OR ", condition)})";
            }
            return string.Empty;
        }




        /// <summary>
        /// For example, ["a=1", "b=2"] gives " WHERE a=1 AND b=2". An empty list gives an empty
        /// string, so the result can be appended to a query unconditionally. Passing " OR " as type
        /// changes the joiner.
        /// </summary>
        public static string GetWhere(this List<string> condition, string type = " AND ")
        {
            if (condition.FastAny())
            {

                return $" WHERE {string.Join(type, condition)}";
            }
            return string.Empty;
        }
        /// <summary>
        /// Same joining as GetWhere but without the keyword, so the result can be nested inside a
        /// larger condition.
        /// </summary>
        public static string JoinWhere(this List<string> condition, string type = " AND ")
        {
            if (condition.FastAny())
            {

                return $"{string.Join(type, condition)}";
            }
            return string.Empty;
        }
        /// <summary>
        /// For example, ["\"Name\"", "\"Id\" DESC"] gives " ORDER BY \"Name\",\"Id\" DESC". An
        /// empty list adds nothing.
        /// </summary>
        public static string GetOrder(this List<string> condition)
        {
            if (condition.FastAny())
            {

                return $" ORDER BY {string.Join(",", condition)}";
            }
            return string.Empty;
        }
    }
}
