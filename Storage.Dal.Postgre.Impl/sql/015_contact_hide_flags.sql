-- Visibility of a contact's e-mail, phone, job position and manager per relation and per recommendation
-- (HideStatus: 0 Showing, 1 HideForMe, 2 HideForAll), read by 004 ContactAccessService.
ALTER TABLE public."ChatUserRelations" ADD COLUMN IF NOT EXISTS "HideEmail" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRelations" ADD COLUMN IF NOT EXISTS "HidePhone" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRelations" ADD COLUMN IF NOT EXISTS "HideJobPosition" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRelations" ADD COLUMN IF NOT EXISTS "HideManager" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRecommendations" ADD COLUMN IF NOT EXISTS "HideEmail" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRecommendations" ADD COLUMN IF NOT EXISTS "HidePhone" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRecommendations" ADD COLUMN IF NOT EXISTS "HideJobPosition" integer NOT NULL DEFAULT 0;
ALTER TABLE public."ChatUserRecommendations" ADD COLUMN IF NOT EXISTS "HideManager" integer NOT NULL DEFAULT 0;
