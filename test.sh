#!/usr/bin/env bash
# Builds everything and runs all tests (under Mono, with a virtual X display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
xvfb-run -a dotnet test DraviVex.sln
