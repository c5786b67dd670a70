#!/bin/sh
# Runs the given command with Codex around it: starts the stand-in model service
# (model-server.js), puts stubs/ (codex.exe) first on PATH, sets CODEX_HOME and MONO_IOMAP,
# and stops the service when the command ends.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here:$PATH" MONO_IOMAP=all CODEX_HOME="${CODEX_HOME:-$HOME/.platzpruefer-codex}"
mkdir -p "$CODEX_HOME"
node "$here/model-server.js" & server=$!
trap 'kill $server 2>/dev/null' EXIT
trap : INT # Ctrl+C is the program's: the service is stopped after it ends
sleep 1
"$@"
