#!/usr/bin/env bash
# Starts the program: PostgreSQL with the schema first, then the host on the URL set in appsettings.json.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
"$here/scripts/db-setup.sh"
cd "$here/012_StorageServerHost"
exec dotnet run -c Release
