#!/usr/bin/env bash
# Builds the library and its tests and runs every test under Mono; the last line counts them.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export ESD_DATABASE="${ESD_DATABASE:-Server=localhost;User ID=esd;Password=esd}"

# The store: MariaDB, with the account that ESD_DATABASE names.
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null || exit 1
fi
mysql -e "CREATE USER IF NOT EXISTS 'esd'@'localhost' IDENTIFIED BY 'esd'; GRANT ALL PRIVILEGES ON \`esd\\_%\`.* TO 'esd'@'localhost';" || exit 1

dotnet build tests/Intuit.Jalrato.Esd.WinClient.Api.Tests -c Release -nologo -v q || exit 1
# The update server stand-in, which tests start (UpdateServerProcess).
dotnet build stubs/UpdateServer/UpdateServer.csproj -c Release -nologo -v q || exit 1

runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)
tests=tests/Intuit.Jalrato.Esd.WinClient.Api.Tests/bin/Release/net48/Intuit.Jalrato.Esd.WinClient.Api.Tests.dll
run=(mono "$runner" "$tests" -noappdomain -parallel none)
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then
    run=(xvfb-run -a "${run[@]}")
fi
"${run[@]}" | tee /tmp/esd-test-output.txt
status=${PIPESTATUS[0]}

summary=$(grep -E "Total: [0-9]+" /tmp/esd-test-output.txt | tail -1)
num() { echo "$summary" | sed -n "s/.*$1: \([0-9]*\).*/\1/p"; }
total=$(num Total); failed=$(num Failed); errors=$(num Errors); skipped=$(num Skipped)
total=${total:-0}; failed=${failed:-0}; errors=${errors:-0}; skipped=${skipped:-0}
if [ "$total" -eq 0 ] && [ "$status" -ne 0 ]; then failed=1; fi
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
exit $status
