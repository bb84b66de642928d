#!/usr/bin/env bash
# Builds every project and runs every test: the net48 suite under Mono and Xvfb,
# the net8.0 suite (Velrato.Shared.Addin) with dotnet test. Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."

dotnet build ConduitRouteIQ.sln -nologo -v q || exit 1

packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log="$(mktemp)"
# Tests keep the per-user files (%AppData% = $XDG_CONFIG_HOME under Mono) out of the user's own.
export XDG_CONFIG_HOME="$(mktemp -d)"

xvfb-run -a mono "$runner" tests/ConduitRouteIQ.Tests/bin/Debug/net48/ConduitRouteIQ.Tests.dll -noshadow -parallel none | tee "$log"
net48_rc=${PIPESTATUS[0]}
dotnet test tests/Velrato.Shared.Addin.Tests --no-build -nologo | tee -a "$log"
net8_rc=${PIPESTATUS[0]}

total=$(grep -oE 'Total: *[0-9]+' "$log" | awk -F: '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: *[0-9]+' "$log" | awk -F: '{s+=$2} END {print s+0}')
errors=$(grep -oE 'Errors: *[0-9]+' "$log" | awk -F: '{s+=$2} END {print s+0}')
skipped=$(grep -oE 'Skipped: *[0-9]+' "$log" | awk -F: '{s+=$2} END {print s+0}')
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
rm -f "$log"
[ "$net48_rc" -eq 0 ] && [ "$net8_rc" -eq 0 ] && [ "$failed" -eq 0 ]
