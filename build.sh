#!/bin/bash
# Builds every assembly of the suite into out/ (dotnet SDK, net48) with the native stand-ins
# of stubs/ beside them.  "bash build.sh test" then runs the tests under Mono (and Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
for lib in kernel32 naadmin NTSystem; do
    gcc -shared -fPIC -Wall -o out/lib$lib.so stubs/$lib.c
done
cp stubs/PAOverride.exe out/
dotnet build BackupRestoreSuite.slnx -nologo -v quiet
if [ "${1:-}" = "test" ]; then
    # The dialog tests need an X display: a private Xvfb when none is set
    if [ -z "${DISPLAY:-}" ]; then
        Xvfb :97 -screen 0 1024x768x24 >/dev/null 2>&1 &
        xvfb=$!
        trap 'kill $xvfb' EXIT
        export DISPLAY=:97
        sleep 1
    fi
    dotnet test tests/BackupRestoreSuite.Tests.csproj -nologo
fi
