#!/usr/bin/env bash
# Starts the program: PostgreSQL with the schema first, then the host on the URL set in appsettings.json.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
"$here/scripts/db-setup.sh"
"$here/scripts/mail-setup.sh"
"$here/scripts/ldap-setup.sh"
# The stand-ins listen on their own addresses: a Urls given in the environment is the host's alone.
urls=${Urls-}; unset Urls
# The payment provider stand-in (stubs/EShop.PaymentProvider) answers on Payments:EShopUrl; every order stays unpaid.
(cd "$here/stubs/EShop.PaymentProvider" && dotnet run -c Release >/tmp/eshop-stand-in.log 2>&1 &)
# The document server stand-in (stubs/DocumentServer) answers on DocumentServerUrl (default http://localhost:8085): conversions, health check.
(cd "$here/stubs/DocumentServer" && dotnet run -c Release >/tmp/document-server-stand-in.log 2>&1 &)
# The Telegram Bot API stand-in (stubs/Telegram.BotApi) answers on Telegram:BaseUrl; sent messages: GET /sent.
(cd "$here/stubs/Telegram.BotApi" && dotnet run -c Release >/tmp/telegram-stand-in.log 2>&1 &)
# The antivirus/DLP scanner stand-in (stubs/IcapScanner): ICAP on 127.0.0.1:1344; blocks the EICAR test file.
(cd "$here/stubs/IcapScanner" && dotnet run -c Release >/tmp/icap-stand-in.log 2>&1 &)
# The licence server stand-in (stubs/LicenseServer) answers on space.license.url (http://localhost:5093); it refuses every call.
(cd "$here/stubs/LicenseServer" && dotnet run -c Release >/tmp/license-server-stand-in.log 2>&1 &)
# The recognition (OCR) server stand-in (stubs/RecognitionServer) answers on TrackTrackUrl (http://localhost:5095): PDF to DOCX/XLSX.
(cd "$here/stubs/RecognitionServer" && dotnet run -c Release >/tmp/recognition-server-stand-in.log 2>&1 &)
# The company mail server's admin API stand-in (stubs/MailServerApi) answers on http://localhost:5094 (login admin, password mail-admin-password).
(cd "$here/stubs/MailServerApi" && dotnet run -c Release >/tmp/mail-server-api-stand-in.log 2>&1 &)
cd "$here/Storage.Server.Host"
[ -z "$urls" ] || export Urls="$urls"
exec dotnet run -c Release
