#!/usr/bin/env bash
# Builds both programs (the setup embeds the published program as payload.zip) and runs all tests:
# the program's logic tests on .NET with the WindowsDesktop framework from NuGet, the setup's tests
# under Mono. Needs mono-devel (see .ci/run).
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
bash tests/run-setup-tests.sh
bash tests/run-program-tests.sh
