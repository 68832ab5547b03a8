#!/bin/sh
# Builds the program and its tests, then runs the tests under Mono. The scan's ping goes to this
# machine, and the temp cleanup works in a private TMPDIR.
set -e
cd "$(dirname "$0")"
dotnet build tests/ZalnoVan.Tests.csproj
TMPDIR=$(mktemp -d) ZALNOVAN_PING_HOST=127.0.0.1 mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.22.0/tools/nunit3-console.exe" \
    tests/bin/Debug/net48/ZalnoVan.Tests.dll --inprocess --noresult
