#!/usr/bin/env bash
# Installs what the tests need when it is missing (Debian's rsync and OpenSSH), starts the
# stand-ins in stubs/, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v rsync >/dev/null || ! command -v ssh >/dev/null || [ ! -x /usr/sbin/sshd ] || ! command -v curl >/dev/null; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq rsync openssh-server openssh-client curl >/dev/null
fi

dotnet build -nologo -v q stubs/SyncRescue.StandIns
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
drive=$(mktemp -d)
dotnet stubs/SyncRescue.StandIns/bin/Debug/net10.0/SyncRescue.StandIns.dll --urls "http://127.0.0.1:$port" --data "$drive" >"$drive.log" 2>&1 &
standin=$!
trap 'kill $standin; rm -rf "$drive" "$drive.log"' EXIT
for _ in $(seq 150); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done

# The tests point the settings at the stand-in, and its xdg-open plays the browser.
export SYNCRESCUE_STANDIN="http://127.0.0.1:$port/" SYNCRESCUE_STANDIN_DATA="$drive" PATH="$PWD/stubs:$PATH"
dotnet test tests/SyncRescue.Tests
