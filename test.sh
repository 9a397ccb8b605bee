#!/usr/bin/env bash
# Builds everything in FPCM.sln and runs every test.
set -e
cd "$(dirname "$0")"
dotnet build FPCM.sln
dotnet test FPCM.sln --no-build
