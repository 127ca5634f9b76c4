#!/usr/bin/env bash
# Builds everything, installs it with the installer stand-in into a fresh Wine prefix (out/prefix),
# and runs the tests there. Exits 0 only when all pass.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
export WINEPREFIX="$PWD/out/prefix" WINEDEBUG=-all WINEDLLOVERRIDES="winemenubuilder.exe=d"
unset DISPLAY
rm -rf "$WINEPREFIX"
stubs/install.sh >/dev/null
# A link for the tests of AssertNotLinked: Wine makes none itself.
ln -s "$WINEPREFIX/drive_c/windows" "$WINEPREFIX/drive_c/linked"
# A failing test can leave the runner hanging after its report: the timeout ends it.
status=0
timeout 300 wine out/AlraVio.Claude.Tests/AlraVio.Claude.Tests.exe || status=$?
wineserver -k || true
exit $status
