-- The application that sign-in tokens belong to: AuthTokenService.GetAuthTokenEntity looks it up by key "api"
-- (ApplicationRepository.Find) for every password, Basic and LDAP sign-in, and expects it to exist. Safe to run again.
INSERT INTO public."Applications" ("Name", "Key")
SELECT 'api', 'api'
WHERE NOT EXISTS (SELECT 1 FROM public."Applications" WHERE "Key" = 'api');
