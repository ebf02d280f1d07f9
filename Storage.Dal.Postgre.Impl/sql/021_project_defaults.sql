-- ProjectRepository.GetNextId numbers a root project's tasks with "MaxId" = "MaxId" + 1 and reads the result back
-- as a long, and EnsureMaxId counts a null "MaxId" as 0: a new project starts at 0, so its first task is KEY-1
-- (a null left every task KEY-0). Safe to run again.
ALTER TABLE public."Projects" ALTER COLUMN "MaxId" SET DEFAULT 0;
UPDATE public."Projects" SET "MaxId" = 0 WHERE "MaxId" IS NULL;

-- ProjectGitLabIntegrationRepository.AddDelivery inserts no "Received" and GetDeliveries reads it back as the time a
-- GitLab event came in: a delivery is stamped when it is stored, as "Created" is on the integration.
ALTER TABLE public."ProjectGitLabDelivery" ALTER COLUMN "Received" SET DEFAULT timezone('utc', now());
