#!/usr/bin/env bash
# Installs what is missing (Mono from Debian's packages), builds the solution and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel
fi
dotnet test
