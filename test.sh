#!/usr/bin/env bash
# Builds everything and runs the tests, one at a time, under Xvfb, with names looked up only
# on this machine (stubs/bin/localnet). Ends non-zero when a test fails; the last line is
# "N passed, N failed".
top=$(cd "$(dirname "$0")" && pwd)
bash "$top/build.sh" || exit 1
export MONO_IOMAP=all PATH="$top/stubs/bin:$PATH" LD_LIBRARY_PATH="$top/stubs/ole32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
log=$(mktemp)
localnet xvfb-run -a mono "$runner" "$top/tests/RenlaRel.Tests/bin/Debug/net48/RenlaRel.Tests.dll" -parallel none 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
rm -f "$log"
read -r total errors failed skipped <<< "$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$rc" -eq 0 ] && [ $((errors + failed)) -eq 0 ]
