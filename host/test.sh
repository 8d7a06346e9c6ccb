#!/usr/bin/env bash
# The test command: starts the program the README's way on a fresh database (host/start.sh),
# builds tests/Web.Tests and runs it with xunit's console runner under Mono.
set -uo pipefail
cd "$(dirname "$0")/.."
FRESH=1 bash host/start.sh || { tail -50 .run/*.log; exit 1; }
dotnet build tests/Web.Tests/Web.Tests.csproj -nologo -v q || exit 1
PKGS="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
mono "$PKGS/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Web.Tests/bin/Web.Tests.dll -parallel none | tee .run/tests.log
rc=${PIPESTATUS[0]}
bash host/stop.sh
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' .run/tests.log | tail -1)
if [ -n "$summary" ]; then
    total=$(echo "$summary" | sed -E 's/Total: ([0-9]+).*/\1/')
    errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
    failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+)/\1/')
    echo "$((total - failed)) passed, $((failed + errors)) failed"
fi
exit $rc
