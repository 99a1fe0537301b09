#!/usr/bin/env bash
# Stand-in for the ELM327/STN adapter and the instrument cluster: builds the stand-in, puts it
# behind a pty with socat and prints the port path. Options: --port PATH (default /tmp/ttyIPC),
# --elm (a plain ELM327 instead of an STN), --eeprom FILE (a 2 KB EEPROM image).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=/tmp/ttyIPC
args=()
while [ $# -gt 0 ]; do
  case "$1" in
    --port) port=$2; shift 2 ;;
    --eeprom) args+=(--eeprom "$(realpath "$2")"); shift 2 ;;
    *) args+=("$1"); shift ;;
  esac
done
dotnet build "$here/ClusterStub/ClusterStub.csproj" -c Release -o "$here/ClusterStub/out" -nologo -v q >&2
rm -f "$port"
socat "pty,link=$port,raw,echo=0" "EXEC:dotnet $here/ClusterStub/out/ClusterStub.dll ${args[*]}" &
pid=$!
trap 'kill $pid 2>/dev/null' EXIT INT TERM
while [ ! -e "$port" ]; do sleep 0.1; done
echo "$port"
wait $pid
