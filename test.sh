#!/usr/bin/env bash
# Installs what is missing (Mono and Xvfb from Debian's packages), restores and builds the whole
# solution, then runs the tests under Mono with xunit's console runner.
set -eo pipefail
cd "$(dirname "$0")"
if ! command -v mono-service >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth
fi
dotnet build CTM.sln
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Debug/CTM.Tests.dll "$@"
