#!/usr/bin/env bash
# Builds the solution, publishes the agent and the tests for Windows, and runs the tests under Wine,
# one test class a process: under Wine, windows, pipes and native code of one class can disturb
# the next.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Oblera.sln -v q -nologo
./publish.sh src/Oblera.Windows.Agent out/agent
./publish.sh tests out/tests
export OBLERA_LOG_RECORDS="$(stubs/LogService/start.sh)"
trap 'kill "$(cat out/log-service/pid)" 2>/dev/null || true' EXIT
classes=$(./wine.sh out/tests/Oblera.Tests.exe -list classes 2>/dev/null | tr -d '\r' | grep '^Oblera\.Tests\.' || true)
if [ -z "$classes" ]; then
    echo "no test classes listed by out/tests/Oblera.Tests.exe"; exit 1
fi
passed=0; failed=0; status=0
for class in $classes; do
    set +e
    timeout 600 ./wine.sh out/tests/Oblera.Tests.exe -class "$class" "$@" 2>&1 | tr -d '\000' | tee out/tests.log
    code=${PIPESTATUS[0]}
    set -e
    summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' out/tests.log | tail -1 || true)
    if [ -z "$summary" ]; then
        echo "$class: no test summary (exit $code)"; failed=$((failed + 1)); status=1; continue
    fi
    read -r total errors fails <<<"$(echo "$summary" | sed -E 's/Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+)/\1 \2 \3/')"
    passed=$((passed + total - errors - fails)); failed=$((failed + errors + fails))
    [ "$code" -eq 0 ] || status=1
done
echo "$passed passed, $failed failed"
exit "$status"
