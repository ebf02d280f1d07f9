-- CodesRepository.Save leaves "Attempts" of a new code to the column default, and UseAttempt counts a check only on a
-- code whose "Attempts" is below the limit: with no default it was NULL, and every code was refused (safe to run again).
ALTER TABLE public."CheckCodes" ALTER COLUMN "Attempts" SET DEFAULT 0;
