#!/usr/bin/env bash
# Installs what the build and tests need, builds CacheRight and runs its tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth
fi
dotnet build CacheRight.slnx
export MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)"
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/CacheRight.Tests/bin/Debug/net48/CacheRight.Tests.dll
