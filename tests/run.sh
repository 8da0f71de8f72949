#!/usr/bin/env bash
# The project's test command: installs what the tests need, builds the solution and runs the tests.
set -eu
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null; then
    apt-get update -q && apt-get install -y -q mono-devel
fi
dotnet build DCS.slnx
dotnet test tests/Device_Update.Tests.csproj --no-build
