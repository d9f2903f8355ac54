#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: MariaDB first (scripts/setup-db.sh), then dotnet test.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/setup-db.sh"
cd "$here"
dotnet test DalvaRia.slnx "$@"
