#!/usr/bin/env bash
# Installs what the tests need when it is missing (Debian's rsync and OpenSSH), then builds and
# runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v rsync >/dev/null || ! command -v ssh >/dev/null || [ ! -x /usr/sbin/sshd ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq rsync openssh-server openssh-client >/dev/null
fi
dotnet test tests/SyncRescue.Tests
