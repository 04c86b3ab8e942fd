#!/usr/bin/env bash
# Builds the site, the stand-ins and the tests, then runs the tests under Mono (they start the site
# themselves, as start.sh does, on free ports).
set -eu
cd "$(dirname "$0")"
# The tests read dates, times and numbers as the invariant culture writes them.
export LC_ALL=C.UTF-8
dotnet build tests/gbweb.Tests/gbweb.Tests.csproj -nologo -v quiet
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" tests/gbweb.Tests/bin/gbweb.Tests.dll
