#!/usr/bin/env bash
# Builds the solution, publishes the agent and the tests for Windows, and runs the tests under Wine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Oblera.sln -v q -nologo
./publish.sh 008_Agent out/agent
./publish.sh tests out/tests
set +e
timeout 1800 ./wine.sh out/tests/Oblera.Tests.exe "$@" | tee out/tests.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' out/tests.log | tail -1)
total=$(echo "$summary" | sed -E 's/Total: ([0-9]+).*/\1/'); errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/'); failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+)/\1/')
if [ -n "$summary" ]; then echo "$((total - failed - errors)) passed, $((failed + errors)) failed"; fi
exit "$status"
