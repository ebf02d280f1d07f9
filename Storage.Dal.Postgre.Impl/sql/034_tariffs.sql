-- One tariff in its plainest form (safe to run again), which no route writes (PaymentTariffRepository.Save has no
-- caller): GET api/Tariff lists it (IsEnabled 1) and POST api/Payment/calc, create and createCashless price a payment on
-- it (else 500 "Tariff not found"). Cloud office (type 0), a month (PeriodType 0, Period 1) at 300 a licence with 10 GB
-- (DiskSpace is in MB) at no extra price, no discount: a payment is 300 times the licences asked for.
INSERT INTO public."Tariffs" ("Name", "Price", "Type", "Period", "IsEnabled", "DiskSpace", "DiskSpacePrice", "Discount", "PeriodType")
SELECT 'Cloud office', 300, 0, 1, 1, 10240, 0, 0, 0
WHERE NOT EXISTS (SELECT 1 FROM public."Tariffs" WHERE "Name" = 'Cloud office');
