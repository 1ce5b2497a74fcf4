#!/bin/bash
# Stands in for the update site (Updater.Manifest): serves on 127.0.0.1:PORT a folder holding a zip
# of a built program (CodexOverlay.exe and what it needs beside it) and version.json, whose windows
# block names VERSION, the zip's url and its SHA-256. Start the program with
# CODEX_UPDATES=http://127.0.0.1:PORT/version.json. Usage: update-site.sh PORT VERSION [BUILD_FOLDER]
set -euo pipefail
port=$1 version=$2
build=${3:-$(dirname "$0")/../bin/Release/net48}
site=$(mktemp -d)
(cd "$build" && python3 -m zipfile -c "$site/CodexOverlay.zip" CodexOverlay.exe CodexOverlay.exe.config libwinstub.so)
sha=$(sha256sum "$site/CodexOverlay.zip" | cut -d' ' -f1)
printf '{"windows": {"version": "%s", "url": "CodexOverlay.zip", "sha256": "%s"}}\n' "$version" "$sha" >"$site/version.json"
exec python3 -m http.server --bind 127.0.0.1 --directory "$site" "$port"
