-- UserTelegramRepository.Save leaves "LinkedAt" of a new row to the column default (safe to run again).
ALTER TABLE public."UserTelegram" ALTER COLUMN "LinkedAt" SET DEFAULT timezone('utc', now());
