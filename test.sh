#!/usr/bin/env bash
# Builds everything and runs all tests (under Mono, with a virtual X display for WinForms), in
# the run environment of stubs/windows/env.sh with its own run folder. The display does not reset
# when its last client leaves: Mono's WinForms connects, leaves and connects again, and a connect
# during a reset fails.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/windows/env.sh "$PWD/run/tests"
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test DraviVex.sln
