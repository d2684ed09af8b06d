#!/usr/bin/env bash
# Runs the program's logic tests on Linux: a private dotnet root that holds the WindowsDesktop
# shared framework from its NuGet package (WPF's managed assemblies).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet restore tests/JallaLin.Tests/JallaLin.Tests.csproj
R=tests/JallaLin.Tests/obj/dotnet-root
if [ ! -x "$R/dotnet" ]; then
  rm -rf "$R"; mkdir -p "$R/shared/Microsoft.WindowsDesktop.App"
  cp /usr/share/dotnet/dotnet "$R/" && cp -r /usr/share/dotnet/host "$R/"
  ln -s /usr/share/dotnet/sdk /usr/share/dotnet/packs "$R/"
  ln -s /usr/share/dotnet/shared/Microsoft.NETCore.App "$R/shared/"
  cp -r ~/.nuget/packages/microsoft.windowsdesktop.app.runtime.win-x64/10.0.12/runtimes/win-x64/lib/net10.0 \
        "$R/shared/Microsoft.WindowsDesktop.App/10.0.12"
fi
R=$(cd "$R" && pwd)
# The tests' temp folders (data folders, update sources, downloads) go to one folder removed afterwards.
export TMPDIR=$(mktemp -d)
trap 'rm -rf "$TMPDIR"' EXIT
DOTNET_ROOT=$R DOTNET_ReadyToRun=0 "$R/dotnet" test tests/JallaLin.Tests/JallaLin.Tests.csproj --no-restore "$@" \
  -- RunConfiguration.DotNetHostPath="$R/dotnet"
