#!/usr/bin/env bash
# Restores, builds every part and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet test Project.sln
