#!/usr/bin/env bash
# Builds the solution (and the engine stand-in) and, with "test", runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/engine
dotnet build MelsaRa.sln -nologo -v q
if [ "${1:-}" = test ]; then
  dotnet test tests/MelsaRa.Tests/MelsaRa.Tests.csproj --no-build -nologo
fi
