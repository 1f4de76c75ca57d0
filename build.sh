#!/bin/bash
# Builds every assembly of the suite into out/ (dotnet SDK, net48) with the native stand-ins
# of stubs/ beside them.  "bash build.sh test" then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
for lib in kernel32 naadmin NTSystem; do
    gcc -shared -fPIC -Wall -o out/lib$lib.so stubs/$lib.c
done
cp stubs/PAOverride.exe out/
dotnet build BackupRestoreSuite.slnx -nologo -v quiet
if [ "${1:-}" = "test" ]; then
    dotnet test tests/BackupRestoreSuite.Tests.csproj -nologo
fi
