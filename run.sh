#!/usr/bin/env bash
# Starts the launcher against the stand-in site (stubs/site, served on 127.0.0.1) from a copy of the stand-in client.
# Usage: ./run.sh [CLIENT_FOLDER, default ~/SolroRix-client]; PORT (8642) and VERSION (1) of the published update may be set.
set -eu
cd "$(dirname "$0")"
dir=${1:-$HOME/SolroRix-client} port=${PORT:-8642}
dotnet build -c Release -v q -nologo src
stubs/publish "${VERSION:-1}" stubs/site/patcher stubs/client/Ragnarok.exe stubs/update/solrorix.grf
mkdir -p "$dir"; cp -rn stubs/client/. "$dir"; cp src/bin/Release/net48/SolroRix.exe "$dir"
python3 -m http.server --bind 127.0.0.1 --directory stubs/site "$port" >/dev/null 2>&1 & trap "kill $!" EXIT
x="xvfb-run -a"; [ -z "${DISPLAY:-}" ] || x=env
SOLRORIX_SITE=http://127.0.0.1:$port/ $x mono "$dir/SolroRix.exe"
