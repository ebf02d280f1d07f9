-- Columns that built repositories name and no earlier file held, found by calling every public method of
-- every 005 repository against a scratch database built from these files (and by preparing each failed
-- statement). Safe to run again.

-- ChatMessageRepository.Save writes the message's ExternalId (ChatMessage.ExternalId, a string).
ALTER TABLE public."ChatMessages" ADD COLUMN IF NOT EXISTS "ExternalId" text;

-- ChatEncryptionRepository writes the key's UUID as "PublicKeyUUID" (AddPublicKey) and reads it back as
-- "PublicKeyUuid" (GetPublicKeys, GetPublicKey): quoted names are case-sensitive here, so the second
-- spelling is the same value, computed from the first.
ALTER TABLE public."PublicKeyStorage" ADD COLUMN IF NOT EXISTS "PublicKeyUuid" text GENERATED ALWAYS AS ("PublicKeyUUID") STORED;

-- EventReminderRepository.Save inserts no "ReportAttempts", and RegisterReportFailure counts it up with
-- "ReportAttempts" + 1 and reads the result back as an int: a new reminder starts at 0 attempts.
ALTER TABLE public."EventReminders" ALTER COLUMN "ReportAttempts" SET DEFAULT 0;
UPDATE public."EventReminders" SET "ReportAttempts" = 0 WHERE "ReportAttempts" IS NULL;
