/*
 * Builds PostgreSQL fragments as raw interpolated strings for permission checks. The arguments are
 * spliced in verbatim as SQL text, so callers pass column references or parameter placeholders.
 * Build yields a self-contained boolean EXISTS expression. BuildMyDocumentsOwnerRestriction yields
 * two parts that must be used together: a WITH RECURSIVE prefix that opens the statement, and a
 * NOT EXISTS condition for its WHERE clause that reads the mng_restricted_directories CTE defined
 * in that prefix.
 */
namespace Storage.Dal.Postgre.Impl.PermissionRoles
{
    /// <summary>
    /// Единый SQL-шаблон effective-permission: назначенные роли + роль «Все» + родители.
    /// </summary>
    internal static class EffectivePermissionSql
    {
        /// <summary>
        /// The result is true when the user holds the permission code through any role in an upward
        /// closure. The seed roles are the user's assigned roles plus the customer's Type 4 role,
        /// and that Type 4 role is skipped if the user has any Type 3 role. Each pass then adds the
        /// ParentId role of every role already found. For example, if the user has role A, A's
        /// parent is B and B's parent is C, the effective set is {A, B, C}. UNION drops repeated
        /// rows, so a ParentId loop stops once no new role appears.
        /// </summary>
        public static string Build(string userIdExpression, string customerIdExpression, string permissionCodeParameter)
        {
            // Doubled braces mark the interpolation holes, so single braces in the SQL stay
            // literal. userIdExpression is inserted twice, once for the direct assignments and
            // once for the Type 3 check.
            return $$"""

EXISTS
(
	WITH RECURSIVE role_seed AS
	(
		-- Учитываем непосредственные назначения пользователя.
		SELECT rur."RoleId"
		FROM public."RoleUserRelations" rur
		WHERE rur."UserId" = {{userIdExpression}}

		UNION

		-- Роль «Все» является effective ролью, кроме legacy-сценария гостя.
		SELECT all_role."Id"
		FROM public."Roles" all_role
		WHERE all_role."CustomerId" = {{customerIdExpression}}
			AND all_role."Type" = 4
			AND NOT EXISTS
			(
				SELECT 1
				FROM public."RoleUserRelations" guest_relation
				INNER JOIN public."Roles" guest_role ON guest_role."Id" = guest_relation."RoleId"
				WHERE guest_relation."UserId" = {{userIdExpression}}
					AND guest_role."Type" = 3
			)
	), effective_roles AS
	(
		SELECT role_seed."RoleId"
		FROM role_seed

		UNION

		-- Permission-ы родителей объединяются с permission-ами назначенных ролей.
		SELECT parent_role."Id"
		FROM effective_roles
		INNER JOIN public."Roles" child_role ON child_role."Id" = effective_roles."RoleId"
		INNER JOIN public."Roles" parent_role ON parent_role."Id" = child_role."ParentId"
	)
	SELECT 1
	FROM effective_roles
	INNER JOIN public."Roles" role ON role."Id" = effective_roles."RoleId"
	INNER JOIN public."PermissionRolePermissions" prp ON prp."PermissionRoleId" = role."PermissionRoleId"
	INNER JOIN public."Permissions" permission ON permission."Id" = prp."PermissionId"
	WHERE permission."Code" = {{permissionCodeParameter}}
)
""";
        }

        /// <summary>
        /// Restriction spreads downward, which is the opposite direction from Build: a role that
        /// holds the code restricts all of its descendants through ParentId. A user is a restricted
        /// owner if assigned such a role, or if the customer's Type 4 role is restricted and the
        /// user has no Type 3 role. A root directory (ParentId null, given type) is restricted when
        /// its owner is restricted or cannot be resolved. The LEFT JOIN on Users also leaves roots
        /// with a null or dangling OwnerId restricted.
        /// </summary>
        public static (string Prefix, string Condition) BuildMyDocumentsOwnerRestriction(
            string directoryIdExpression,
            string myDocumentsTypeParameter,
            string permissionCodeParameter)
        {
            // The prefix begins with WITH RECURSIVE, so it must lead the caller's statement, and
            // any further CTEs the caller needs have to be appended to this list.
            string prefix = $$"""

WITH RECURSIVE mng_restricted_roles AS
(
	-- Сначала находим роли с прямым запретом.
	SELECT role."Id"
	FROM public."Roles" role
	INNER JOIN public."PermissionRolePermissions" prp
		ON prp."PermissionRoleId" = role."PermissionRoleId"
	INNER JOIN public."Permissions" permission ON permission."Id" = prp."PermissionId"
	WHERE permission."Code" = {{permissionCodeParameter}}

	UNION

	-- Запрет родителя наследуется всеми дочерними ролями.
	SELECT child_role."Id"
	FROM public."Roles" child_role
	INNER JOIN mng_restricted_roles parent_role ON parent_role."Id" = child_role."ParentId"
),
mng_restricted_owners AS
(
	-- Прямые назначения вычисляются набором, без recursive CTE на каждого пользователя.
	SELECT relation."UserId" AS "Id"
	FROM public."RoleUserRelations" relation
	INNER JOIN mng_restricted_roles restricted_role ON restricted_role."Id" = relation."RoleId"

	UNION

	-- Роль «Все» действует для организации, кроме legacy-сценария гостя.
	SELECT owner."Id"
	FROM public."Users" owner
	INNER JOIN public."Roles" all_role
		ON all_role."CustomerId" = owner."CustomerId"
		AND all_role."Type" = 4
	INNER JOIN mng_restricted_roles restricted_role ON restricted_role."Id" = all_role."Id"
	WHERE NOT EXISTS
	(
		SELECT 1
		FROM public."RoleUserRelations" guest_relation
		INNER JOIN public."Roles" guest_role ON guest_role."Id" = guest_relation."RoleId"
		WHERE guest_relation."UserId" = owner."Id"
			AND guest_role."Type" = 3
	)
),
mng_restricted_roots AS
(
	-- В SQL остаются только реально запрещённые roots, без передачи 28k Id в приложение.
	SELECT root."Id"
	FROM public."DocumentDirectories" root
	LEFT JOIN public."Users" root_owner ON root_owner."Id" = root."OwnerId"
	LEFT JOIN mng_restricted_owners restricted_owner ON restricted_owner."Id" = root_owner."Id"
	WHERE root."ParentId" IS NULL
		AND root."Type" = {{myDocumentsTypeParameter}}
		AND (root_owner."Id" IS NULL OR restricted_owner."Id" IS NOT NULL)
),
mng_restricted_directories AS
(
	-- Root и всё его дерево вычисляются один раз и затем участвуют в обычном anti-join.
	SELECT restricted_root."Id" AS "DirectoryId"
	FROM mng_restricted_roots restricted_root

	UNION

	SELECT hierarchy."DirectoryId"
	FROM public."DirectoryHierarchies" hierarchy
	INNER JOIN mng_restricted_roots restricted_root ON restricted_root."Id" = hierarchy."ParentId"
)

""";

            // A directory passes only if it is neither a restricted root nor listed under one in
            // DirectoryHierarchies. If the directory expression is NULL, the equality matches no
            // row, so the condition is true.
            string condition = $$"""

NOT EXISTS
(
	SELECT 1
	FROM mng_restricted_directories restricted_directory
	WHERE restricted_directory."DirectoryId" = {{directoryIdExpression}}
)
""";

            return (prefix, condition);
        }
    }
}
