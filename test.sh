#!/usr/bin/env bash
# Builds the library, the stand-ins, the example and the tests, then runs the tests under Mono.
# Prints a last line "N passed, N failed"; exits non-zero if the build or a test fails.
set -u
cd "$(dirname "$0")"
dotnet build Velnoro.Devices.slnx -nologo -v q || exit 1
# the RLYN060 reader driver stand-in, next to Velnoro.Devices.dll where its dllmap (Velnoro.Devices.dll.config) finds it
gcc -shared -fPIC -Wall -o tests/Velnoro.Devices.Tests/bin/Debug/net48/libRLYN060.so stubs/RLYN060/rlyn060.c || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
mono "$runner" tests/Velnoro.Devices.Tests/bin/Debug/net48/Velnoro.Devices.Tests.dll -parallel none -noshadow 2>&1 | tee "$out"
total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$out" | tail -1)
rm -f "$out"
set -- ${total:-0 1 0}
failed=$(( $2 + $3 ))
echo "$(( $1 - $3 )) passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$1" -gt 0 ]
