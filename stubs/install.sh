#!/usr/bin/env bash
# Stand-in for the installer, which is outside this code. It makes the Wine prefix $WINEPREFIX when it
# is new, lays the install out in it as the launcher expects, from what build.sh published, and
# prints the installed launcher's path.
set -euo pipefail
out="$(cd "$(dirname "$0")/.." && pwd)/out"
: "${WINEPREFIX:?set WINEPREFIX to the Wine prefix to install into}"
if [ ! -d "$WINEPREFIX/drive_c" ]; then
  # mscoree and mshtml stay off while the prefix is made, so that Wine installs neither Mono nor Gecko.
  WINEDLLOVERRIDES="mscoree,mshtml=" wine cmd /c exit >/dev/null 2>&1
  wineserver -w
  # A new prefix links these folders to the Unix home, and Wine shows the links as reparse points.
  for link in "$WINEPREFIX"/drive_c/users/*/{Desktop,Documents,Downloads,Music,Pictures,Videos}; do
    if [ -L "$link" ]; then rm "$link"; mkdir "$link"; fi
  done
fi
root="$(winepath -u "$(wine cmd /c echo %LOCALAPPDATA% | tr -d '\r')")/Programs/AlraVio.org Claude Desktop"
version=2.0.0
mkdir -p "$root/versions/$version/resources/helper"
cp "$out/AlraVio.Claude.Launcher/AlraVio.Claude.Launcher.exe" "$root/"
printf '{"version":"%s"}' "$version" > "$root/current.json"
cp "$out/AlraVio.Claude.Host/AlraVio.Claude.exe" "$root/versions/$version/"
cp "$out/AlraVio.Claude.Runtime/AlraVio.Claude.Runtime.exe" "$root/versions/$version/resources/helper/"
echo "$root/AlraVio.Claude.Launcher.exe"
