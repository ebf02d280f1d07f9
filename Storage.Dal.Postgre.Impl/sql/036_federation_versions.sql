-- Federation versions of own rows start at 0 (not NULL), as 004 gives the scope versions: FederationOutboxRepository
-- raises "FedVersion" by one (NULL + 1 stayed NULL, so every change was journaled with version 0 and a peer's apply,
-- which takes only a higher version, kept the old row) and looks for "FedVersion" = 0 to publish (safe to run again).
ALTER TABLE public."Users" ALTER COLUMN "FedVersion" SET DEFAULT 0;
ALTER TABLE public."Roles" ALTER COLUMN "FedVersion" SET DEFAULT 0;
ALTER TABLE public."Customers" ALTER COLUMN "FedVersion" SET DEFAULT 0;
ALTER TABLE public."Contacts" ALTER COLUMN "FedVersion" SET DEFAULT 0;
UPDATE public."Users" SET "FedVersion" = 0 WHERE "FedVersion" IS NULL;
UPDATE public."Roles" SET "FedVersion" = 0 WHERE "FedVersion" IS NULL;
UPDATE public."Customers" SET "FedVersion" = 0 WHERE "FedVersion" IS NULL;
UPDATE public."Contacts" SET "FedVersion" = 0 WHERE "FedVersion" IS NULL;
