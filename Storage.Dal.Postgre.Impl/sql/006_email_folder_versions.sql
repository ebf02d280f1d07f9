-- E-mail folder versions and message states start at 0 (not NULL). The message list joins each message to its folder
-- on "Version" = "FolderVersion" and the clean-up reads "Status" <> 3 (EmailMessageStatus.Deleted), while the folder
-- insert and the bulk message insert of EmailFolderRepository/EmailMessageRepository leave these columns to their
-- defaults: with NULL no fetched message would ever be listed, and EmailFolderRepository.IncrementFolderVersionAsync
-- ("Version" + 1) would keep NULL.
ALTER TABLE public."EmailFolders" ALTER COLUMN "Version" SET DEFAULT 0;
ALTER TABLE public."EmailMessages" ALTER COLUMN "FolderVersion" SET DEFAULT 0;
ALTER TABLE public."EmailMessages" ALTER COLUMN "Status" SET DEFAULT 0;
UPDATE public."EmailFolders" SET "Version" = 0 WHERE "Version" IS NULL;
UPDATE public."EmailMessages" SET "FolderVersion" = 0 WHERE "FolderVersion" IS NULL;
UPDATE public."EmailMessages" SET "Status" = 0 WHERE "Status" IS NULL;
