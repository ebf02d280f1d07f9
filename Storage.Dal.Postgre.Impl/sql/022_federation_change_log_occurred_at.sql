-- The change journal's insert (FederationChangeLogRepository.AppendAsync) leaves OccurredAt to the table, which the feed
-- reads back and the retention cleanup compares with its threshold: the table stamps each row when it is appended.
ALTER TABLE public."FederationChangeLog" ALTER COLUMN "OccurredAt" SET DEFAULT timezone('utc', now());
