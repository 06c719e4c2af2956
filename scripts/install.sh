#!/usr/bin/env bash
# Installs what the connector needs on a Debian machine: Mono, Xvfb, libgdiplus, PowerShell 7 (pwsh). Idempotent.
set -euo pipefail
need=0
command -v mono >/dev/null || need=1
command -v xvfb-run >/dev/null || need=1
ldconfig -p | grep -q libgdiplus || need=1
if [ "$need" = 1 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb libgdiplus
fi
[ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install --global PowerShell --version 7.6.10
