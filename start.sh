#!/usr/bin/env bash
# Starts the IIS Manager stand-in with the CacheRight page, on a copy of the sample machine in
# sample/ (its IIS site list and the registry that the installer leaves), so the checkout stays as
# it was. Usage: bash start.sh ["Site Name"]   (no site name: server scope). Build first (test.sh).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
machine="$(mktemp -d)"
cp -r "$here/sample/." "$machine"
mkdir -p "$machine/inetpub/wwwroot"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$machine/registry" windir="$machine/Windows" SystemDrive="$machine"
echo "Sample machine: $machine"
exec mono "$here/stubs/InetMgr/bin/Debug/net48/InetMgr.exe" "$@"
