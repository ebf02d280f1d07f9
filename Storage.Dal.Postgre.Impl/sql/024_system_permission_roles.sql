-- The system permission roles that RoleService.AssignSystemPermissionRole links each new Admin, SuperAdmin and Customer
-- (a customer's all-users) role to, found by Type: System | Admin (3), System | SuperAdmin (5), System | Customer (17).
-- Without them a company registration (CustomersService.Add makes the customer's Admin and all-users roles) stops.
-- Safe to run again.
INSERT INTO public."PermissionRoles" ("Name", "Description", "Type")
SELECT v.name, v.name, v.type
FROM (VALUES ('Administrator (system)', 3), ('Super administrator (system)', 5), ('Customer (system)', 17)) AS v(name, type)
WHERE NOT EXISTS (SELECT 1 FROM public."PermissionRoles" p WHERE p."Type" = v.type);

-- Their permissions, the codes that the RequiresPermission attributes and the permission resolvers check
-- (UserPermissionService): the administrators hold every code of 002_data.sql but "disk.my_documents.disable", which
-- takes a user's My Documents away; the all-users role holds the "profile.*" codes, a user's rights over their own
-- profile (an administrator is not given the all-users role: RoleRepository.GetByUser).
INSERT INTO public."PermissionRolePermissions" ("PermissionRoleId", "PermissionId")
SELECT r."Id", p."Id"
FROM public."PermissionRoles" r
JOIN public."Permissions" p
  ON (r."Type" IN (3, 5) AND p."Code" <> 'disk.my_documents.disable') OR (r."Type" = 17 AND p."Code" LIKE 'profile.%')
WHERE r."Name" IN ('Administrator (system)', 'Super administrator (system)', 'Customer (system)')
ON CONFLICT ("PermissionRoleId", "PermissionId") DO NOTHING;
