#!/usr/bin/env bash
# Builds the solution, starts the loopback servers the tests need (tests/servers/*.sh), runs every
# test, and stops the servers again. Each server script takes "start" or "stop" and listens on
# 127.0.0.1 only.
set -euo pipefail
cd "$(dirname "$0")/.."
stop_all() { for s in tests/servers/*.sh; do [ -e "$s" ] && bash "$s" stop || true; done; }
trap stop_all EXIT
for s in tests/servers/*.sh; do [ -e "$s" ] && bash "$s" start; done
dotnet build VaultGuard.slnx -c Release
dotnet test VaultGuard.slnx -c Release --no-build --logger "console;verbosity=normal"
