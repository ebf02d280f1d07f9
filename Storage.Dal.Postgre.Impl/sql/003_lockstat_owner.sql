-- LockStat fixes for LockStatRepository (safe to run again).
-- "LockOwnerId" holds the ProcessRegistry "Key" (uuid) of the owning process: the repository compares
-- the two and writes a Guid into it, so it takes the key's type.
ALTER TABLE public."LockStat" ALTER COLUMN "LockOwnerId" TYPE uuid USING "LockOwnerId"::uuid;

-- A lock is one row per (EntityType, EntityId, Aspect): the repository's upserts name that key, and one
-- entity carries several aspects (an ownership lock and rate limits), so a unique index on
-- (EntityType, EntityId) alone would refuse the second aspect.
DROP INDEX IF EXISTS public."ux_lockstat_entitytype_entityid";
