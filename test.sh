#!/usr/bin/env bash
# Builds every part and runs every test: dotnet test for net10.0, xunit's console runner under Mono
# (with Xvfb where there is no display) for net48.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
log=$(mktemp)
status=0
run() { "$@" 2>&1 | tee -a "$log"; [ "${PIPESTATUS[0]}" -eq 0 ] || status=1; }
display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
xunit_console() { echo "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"; }

run dotnet build 001_WebLauncher/src/GARLAVIK/GlOkno.csproj -nologo -v q
run dotnet test 003_DotNet/tests/Garlavik.DotNet.Tests.csproj -nologo -v q
run make -s -C stubs/fort-adapters
run dotnet test 002_Garlavik/tests/Garlavik.Tests.csproj -nologo -v q
run dotnet build 001_WebLauncher/tests/GlOkno.Tests/GlOkno.Tests.csproj -nologo -v q
run display mono "$(xunit_console)" 001_WebLauncher/tests/GlOkno.Tests/bin/Debug/net48/GlOkno.Tests.dll -noshadow
run dotnet build 001_WebLauncher/tests/Launcher.Tests/Launcher.Tests.csproj -nologo -v q
run mono "$(xunit_console)" 001_WebLauncher/tests/Launcher.Tests/bin/Debug/net48/Launcher.Tests.dll -noshadow

passed=$(grep -oP 'Passed:\s+\K\d+' "$log" | paste -sd+ | bc)
failed=$(grep -oP 'Failed:\s+\K\d+' "$log" | paste -sd+ | bc)
# xunit's console runner reports totals, not passes.
passed=$(( ${passed:-0} + $(grep -oP 'Total: \d+, Errors: \d+, Failed: \d+' "$log" | awk -F'[:,] ' '{print $2-$4-$6}' | paste -sd+ | bc || echo 0) ))
rm -f "$log"
echo "tests: $passed passed, ${failed:-0} failed"
exit $status
