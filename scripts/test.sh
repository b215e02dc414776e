#!/usr/bin/env bash
# Installs what is missing, starts the back end afresh (a new database), runs the tests against it, stops it,
# and ends with the line "tests: N passed, N failed".
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash scripts/setup.sh || exit 1
bash scripts/stop.sh
rm -rf var
if ! bash scripts/start.sh; then
    tail -n 50 var/log/*.log >&2
    bash scripts/stop.sh
    echo "tests: 0 passed, 1 failed"
    exit 1
fi
dotnet test tests/Backend.Tests -nologo 2>&1 | tee var/log/test.log
status=${PIPESTATUS[0]}
bash scripts/stop.sh
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' var/log/test.log | tail -n 1)
passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
[ -n "$summary" ] || { passed=0; failed=1; status=1; }
echo "tests: $passed passed, $failed failed"
exit $status
