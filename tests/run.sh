#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono, one at a time.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build VicePoint.sln -nologo -v q
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
mono "$runner" tests/VicePoint.Tests/bin/Debug/net48/VicePoint.Tests.dll -parallel none -noshadow "$@"
