-- Scope versions of federation servers start at 0 (not NULL): FederationServerRepository.UpdateExportScopeAsync
-- raises "ExportScopeVersion" by one, and NULL + 1 would stay NULL, so a peer would never see its export scope change.
ALTER TABLE public."FederationServers" ALTER COLUMN "ExportScopeVersion" SET DEFAULT 0;
ALTER TABLE public."FederationServers" ALTER COLUMN "ImportScopeVersion" SET DEFAULT 0;
UPDATE public."FederationServers" SET "ExportScopeVersion" = 0 WHERE "ExportScopeVersion" IS NULL;
UPDATE public."FederationServers" SET "ImportScopeVersion" = 0 WHERE "ImportScopeVersion" IS NULL;
