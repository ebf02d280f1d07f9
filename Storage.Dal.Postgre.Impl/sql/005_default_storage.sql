-- The storage that takes new file content: FileService, UserQuotaService and the storage migration read the
-- configuration flagged "IsDefault" (StorageConfigurationRepository.GetDefaultAsync) and expect one to exist.
-- A file-system storage named "default" (GetDefaultStorageConfiguration looks it up by that name) is added when
-- none is flagged; its content is kept under the file storage root (FileStorage:RootDirectory). Safe to run again.
INSERT INTO public."StorageConfigurations" ("Name", "Status", "Json", "Type", "IsEnabled", "IsDefault")
SELECT 'default', 0, '{"Host":null}', 2, true, true
WHERE NOT EXISTS (SELECT 1 FROM public."StorageConfigurations" WHERE "IsDefault" = true);
