#!/usr/bin/env bash
# Builds the program, the SocketTools stand-in and the tests, then runs the tests with xunit's
# console runner under Mono and Xvfb. The last line it prints is "N passed, N failed".
# Extra arguments go to the runner (for example -class SolmeRix.Tests.FramingTests).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SolmeRix.Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly || exit 1
# The serial link's tests run on a socat pseudo-terminal pair; see tests/ptyshim.c.
gcc -shared -fPIC -O2 -o tests/bin/ptyshim.so tests/ptyshim.c -ldl || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
log=$(mktemp)
xvfb-run -a -s "-screen 0 1280x1024x24" env LD_PRELOAD="$PWD/tests/bin/ptyshim.so" mono "$runner" tests/bin/Release/net48/SolmeRix.Tests.dll -parallel none "$@" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -E 'Total: [0-9]+' "$log" | tail -1)
rm -f "$log"
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
