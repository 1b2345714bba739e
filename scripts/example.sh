#!/usr/bin/env bash
# Builds the example and starts it against the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
dotnet build example/Example.csproj -nologo -v q
mono example/bin/Debug/net48/Example.exe "$@"
