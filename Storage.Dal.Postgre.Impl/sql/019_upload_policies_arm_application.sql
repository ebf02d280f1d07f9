-- Upload policies: FileUploadPolicyRepository.SaveAsync inserts without "Version" and updates only the row whose
-- "Version" equals the caller's copy, raising it by one; NULL matches no copy and NULL + 1 stays NULL, so a policy could
-- never be updated (always "PolicyVersionConflict"). Versions start at 0, as FileUploadPolicy.Version reads a new row.
-- The policy's "CreatedAt" (read by p.*) had no column; it and "UpdatedAt" take the time the row is written.
ALTER TABLE public."FileUploadPolicies" ALTER COLUMN "Version" SET DEFAULT 0;
UPDATE public."FileUploadPolicies" SET "Version" = 0 WHERE "Version" IS NULL;
ALTER TABLE public."FileUploadPolicies" ADD COLUMN IF NOT EXISTS "CreatedAt" timestamp DEFAULT timezone('utc', now());
ALTER TABLE public."FileUploadPolicies" ALTER COLUMN "UpdatedAt" SET DEFAULT timezone('utc', now());

-- The application "arm" that DocumentDirectoryController.HasWritable looks up (ApplicationRepository.Find("arm")) and
-- expects to exist: a user with write rights to the folder may upload when they have a right to this application.
INSERT INTO public."Applications" ("Name", "Key")
SELECT 'arm', 'arm'
WHERE NOT EXISTS (SELECT 1 FROM public."Applications" WHERE "Key" = 'arm');

-- Document versions: DocumentVersionRepository.SetName renames only the version whose "MetadataRevision" equals the
-- caller's copy and raises it by one; the versions are inserted without it, and NULL matched no copy, so no version
-- could be named. Revisions start at 0, as DocumentVersion.MetadataRevision reads a new version.
ALTER TABLE public."DocumentVersions" ALTER COLUMN "MetadataRevision" SET DEFAULT 0;
UPDATE public."DocumentVersions" SET "MetadataRevision" = 0 WHERE "MetadataRevision" IS NULL;
