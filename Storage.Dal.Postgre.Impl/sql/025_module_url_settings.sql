-- The module addresses that no file set yet, on this machine (safe to run again), beside the SiteUrl and
-- DocumentServerUrl of 013: GET /api/v1/Settings/setssl (LocalSettingsService.SaveCommonSettings) rewrites the scheme of
-- each of them and stopped on the first unset one; the menu tiles and CalDAV links read them too. The values are the
-- defaults MessageKeys gives (ContactsUrl has none, so it follows the others).
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT v.k, v.url
FROM (VALUES ('DrawUrl', 'http://localhost:5080/draw'), ('ApiUrl', 'http://localhost:5080/api'),
             ('AdminUrl', 'http://localhost:5080/admin'), ('MailUrl', 'http://localhost:5080/mail'),
             ('CalendarUrl', 'http://localhost:5080/calendar'), ('ContactsUrl', 'http://localhost:5080/contacts')) AS v(k, url)
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" s WHERE s."Key" = v.k);
