#!/usr/bin/env bash
# Builds everything and runs all tests (under Mono, with a virtual X display for WinForms), in
# the run environment of stubs/windows/env.sh with its own run folder.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/windows/env.sh "$PWD/run/tests"
xvfb-run -a dotnet test DraviVex.sln
