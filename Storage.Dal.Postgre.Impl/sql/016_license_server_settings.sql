-- Settings row that points the program at this machine's licence server stand-in (stubs/LicenseServer, started by
-- scripts/start.sh), which refuses every call (safe to run again).
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'space.license.url', 'http://localhost:5093'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'space.license.url');
