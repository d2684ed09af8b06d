#!/usr/bin/env bash
# Runs the setup's tests under Mono with their own HOME, so Options.DefaultData and Mono's registry
# land in a temp folder.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Setup.Tests -c Release
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
HOME=$T XDG_DATA_HOME=$T/share mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
  tests/Setup.Tests/bin/Release/net48/Setup.Tests.dll
