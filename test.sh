#!/usr/bin/env bash
# Builds the native stand-ins and the whole solution (shell, examples, stand-ins, tests), then runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
make -C stubs
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet build Project.sln
dotnet test Project.sln --no-build
