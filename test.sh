#!/usr/bin/env bash
# Builds the solution, then runs every test under Mono in a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build JalvaRo.sln
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Debug/net48/JalvaRo.Tests.dll
