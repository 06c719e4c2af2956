#!/usr/bin/env bash
# Starts the connector as a user would: the portal stand-in on a loopback port, settings.txt pointed at it,
# stubs/ first on PATH, its own HOME (EVSATIA_HOME, default ~/.evsatia-home) and a display (Xvfb when there is none).
set -euo pipefail
cd "$(dirname "$0")/.."
repo="$PWD"
dotnet build src/EvsaTia.csproj -nologo -v q
unset XDG_CONFIG_HOME
export EVSATIA_HOME="${EVSATIA_HOME:-$HOME/.evsatia-home}"
export PATH="$repo/stubs:$HOME/.dotnet/tools:$PATH" HOME="$EVSATIA_HOME"
mkdir -p "$HOME/.config/Elnoza/HeliosConnector" "$HOME/Desktop"
# The stand-in keeps its batches and tokens in this home, and its last port while free (saved tokens name it).
last=$(head -1 "$HOME/portal.port" 2>/dev/null || echo 0)
rm -f "$HOME/portal.port"
python3 stubs/elnoza/server.py --port "${last:-0}" --data stubs/elnoza/data.json --state "$HOME/portal-state.json" > "$HOME/portal.port" &
portal=$!
trap 'kill $portal 2>/dev/null' EXIT
while [ ! -s "$HOME/portal.port" ]; do sleep 0.2; done
base="http://127.0.0.1:$(head -1 "$HOME/portal.port")"
settings="$HOME/.config/Elnoza/HeliosConnector/settings.txt"
{ grep -viE '^(Api|Auth|Disc)=' "$settings" 2>/dev/null || true
  echo "Api=$base"; echo "Auth=$base/connector/omega"; echo "Disc=$base/.well-known/openid-configuration"; } > "$settings.new"
mv "$settings.new" "$settings"
# The engine's config (written by the window) follows the stand-in's new port too.
config="$HOME/.config/Elnoza/HeliosConnector/config.psd1"
[ ! -f "$config" ] || sed -i "s|^    ApiBase = .*|    ApiBase = '$base'|" "$config"
echo "Portal stand-in: $base (API key demo-api-kluc-2026)"
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/EvsaTia.exe "$@"
else xvfb-run -a -s '-screen 0 1024x768x24' mono src/bin/Debug/net48/EvsaTia.exe "$@"; fi
