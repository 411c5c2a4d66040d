#!/usr/bin/env bash
# Installs what a new machine lacks (Mono, gcc), builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v gcc >/dev/null || ! command -v csharp >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete gcc
fi
dotnet test ZalteTra.slnx
