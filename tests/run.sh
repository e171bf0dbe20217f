#!/bin/bash
# Builds every project and runs all the tests with xunit's net48 console runner under Mono and Xvfb.
# Ends with the line "N passed, N failed" and exits non-zero when a test fails.
cd "$(dirname "$0")/.." || exit 1
dotnet build Galrelia.sln -nologo -v q || exit 1
export MONO_IOMAP=all LD_PRELOAD=$PWD/bin/libptyshim.so
# the runner runs from bin/, so that Application.StartupPath is the program's folder
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* bin/
xvfb-run -a mono bin/xunit.console.exe bin/Tests.dll -noshadow -parallel none 2>&1 | tee bin/test.log
rc=${PIPESTATUS[0]}
totals=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' bin/test.log | tail -1)
read -r total errors failed skipped <<< "$(echo "$totals" | tr -dc '0-9 ' | tr -s ' ')"
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit $rc
