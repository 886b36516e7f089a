#!/usr/bin/env bash
# Builds the program, the backend stand-in and the tests, then runs every test under Mono.
# Run it under a display: xvfb-run -a bash tests/run.sh
set -e
cd "$(dirname "$0")/.."
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
dotnet build tests/DalriBex.Tests.csproj -nologo -v q
# The program keeps its data under XDG_DATA_HOME: a fresh folder, never the user's own.
export XDG_DATA_HOME="$(mktemp -d)"
mono "$runner" tests/bin/Debug/net48/DalriBex.Tests.dll -parallel none -noappdomain -xml tests/bin/results.xml "$@"
