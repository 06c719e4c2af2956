#!/usr/bin/env bash
# Installs what is missing, builds the program and the tests, runs all tests (own HOME, stubs/ first on PATH, Xvfb).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build tests/EvsaTia.Tests.csproj -nologo -v q
runner="$(find "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)"
home="$(mktemp -d)"
trap 'rm -rf "$home"' EXIT
PATH="$PWD/stubs:$HOME/.dotnet/tools:$PATH" HOME="$home" xvfb-run -a -s '-screen 0 1024x768x24' \
  mono "$runner" tests/bin/Debug/net48/EvsaTia.Tests.dll -noshadow "$@" | tee "$home/out.txt"
rc=${PIPESTATUS[0]}
awk '/Total:/ { gsub(",", ""); print "xunit: " $3 - $5 - $7 - $9 " passed, " $5 + $7 " failed" }' "$home/out.txt"
exit "$rc"
