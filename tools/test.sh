#!/usr/bin/env bash
# Builds the program and its tests, runs every test under Mono and ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build tests/Norvivia.Tests.csproj -nologo -v q || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
mono "$runner" tests/bin/Debug/net48/Norvivia.Tests.dll -noshadow 2>&1 | tee run-tests.log
rc=${PIPESTATUS[0]}
line=$(grep -E "Total: [0-9]+" run-tests.log | tail -1)
rm -f run-tests.log
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
[ -z "$line" ] && { echo "0 passed, 1 failed"; exit 1; }
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
