-- Settings rows that point the program at this machine (safe to run again): the document server stand-in
-- (stubs/DocumentServer, started by scripts/start.sh) and the program's own address, from which the document server
-- fetches the files it converts.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'DocumentServerUrl', 'http://localhost:8085'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'DocumentServerUrl');
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'SiteUrl', 'http://localhost:5080'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'SiteUrl');
