#!/usr/bin/env bash
# Starts the program: PostgreSQL with the schema first, then the host on the URL set in appsettings.json.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
"$here/scripts/db-setup.sh"
"$here/scripts/mail-setup.sh"
"$here/scripts/ldap-setup.sh"
# The payment provider stand-in (stubs/EShop.PaymentProvider) answers on Payments:EShopUrl; every order stays unpaid.
(cd "$here/stubs/EShop.PaymentProvider" && dotnet run -c Release >/tmp/eshop-stand-in.log 2>&1 &)
cd "$here/012_StorageServerHost"
exec dotnet run -c Release
