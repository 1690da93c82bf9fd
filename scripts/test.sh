#!/usr/bin/env bash
# The one command that builds everything and runs every test: installs what is missing, starts
# Firebird with fresh test databases, then builds and tests the whole solution.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export OBLARO_TEST_FIREBIRD_DIR="${OBLARO_TEST_FIREBIRD_DIR:-/var/lib/firebird/3.0/data/oblaro-test}"
export MONO_IOMAP=all
bash "$root/scripts/setup.sh" "$OBLARO_TEST_FIREBIRD_DIR" --fresh
dotnet build "$root/OblaRo.sln" -nologo -v q
dotnet test "$root/OblaRo.sln" --no-build -nologo -v q --logger "console;verbosity=minimal" 2>&1 | tee /tmp/oblaro-test.log
grep -E "(Passed|Failed)!" /tmp/oblaro-test.log | sed -E "s/.*Total: +([0-9]+).*/\1/" | awk "{s+=\$1} END {print \"Tests run: \" s}"
