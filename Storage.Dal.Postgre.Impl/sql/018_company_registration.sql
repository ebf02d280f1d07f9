-- Rows the anonymous company registration reads and no other file gives (safe to run again): the CanRegisterCustomer
-- setting, which RegistrationService only checks to be set before it registers a company (POST /api/v2/Customer/Register),
-- and this machine's own addresses in the white list that PUT /api/v2/Customer/CanRegister answers from.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'CanRegisterCustomer', 'true'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'CanRegisterCustomer');
INSERT INTO public."IpWhiteList" ("Ip")
SELECT v.ip FROM (VALUES ('127.0.0.1'), ('::1')) AS v(ip)
WHERE NOT EXISTS (SELECT 1 FROM public."IpWhiteList" w WHERE w."Ip" = v.ip);
