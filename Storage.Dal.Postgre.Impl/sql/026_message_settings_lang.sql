-- A setting of no language is stored and matched as "Lang" = '' (MessageSettingsRepository: Save's upsert and Delete
-- compare "Lang" = :Lang). Rows written without "Lang" (013, 016, 018, 025) held NULL, which that upsert never matched:
-- a setting changed through the program (GET /api/v1/Settings/setssl) was added as one more row beside the old one.
-- Safe to run again.
ALTER TABLE public."MessageSettings" ALTER COLUMN "Lang" SET DEFAULT '';
UPDATE public."MessageSettings" SET "Lang" = '' WHERE "Lang" IS NULL;
