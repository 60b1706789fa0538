#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs the tests under Mono and Xvfb with the
# drive stand-in's pty shim preloaded. Ends with "N passed, N failed"; exits non-zero on a failure.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/tests" -c Release -nologo -v q
out=$root/tests/bin/Release/net48
export MONO_IOMAP=all XDG_DATA_HOME=$(mktemp -d)
set +e
xvfb-run -a env LD_PRELOAD="$out/libptyshim.so" mono "$out/Pelritro.Jaltelio.Commissining.App.Tests.exe" -noColor "$@" | tee "$XDG_DATA_HOME/result.txt"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$XDG_DATA_HOME/result.txt" | tail -1)
total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/')
failed=$(echo "$summary" | sed 's/.*Failed: \([0-9]*\)/\1/')
errors=$(echo "$summary" | sed 's/.*Errors: \([0-9]*\),.*/\1/')
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - errors)) passed, $((failed + errors)) failed"
exit "$status"
