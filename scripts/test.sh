#!/usr/bin/env bash
# Installs what is missing (Mono, lighttpd with WebDAV), builds everything and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
dotnet build tests/Tests.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none
