#!/usr/bin/env bash
# Stand-in for the setup: lays DIR out as an install root holding the native launcher and, for each VERSION,
# an app-VERSION/ folder with the stand-in app (stubs/app) under the launcher's ExeName, resources/app.asar
# and .sxs-verified.json. Build first: dotnet build stubs/app && dotnet build src (or run the tests).
# Usage: stubs/setup.sh DIR VERSION...
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dir=$1; shift
exe=$(sed -n 's/.*const string ExeName = "\(.*\)";/\1/p' "$top/src/launcher.cs")
mkdir -p "$dir"
cp "$top/src/bin/Debug/net48/Launcher" "$dir/"
for v in "$@"; do
  mkdir -p "$dir/app-$v/resources"
  cp "$top/stubs/app/bin/Debug/net48/app" "$dir/app-$v/$exe"
  : > "$dir/app-$v/resources/app.asar"
  echo "{\"version\": \"$v\"}" > "$dir/app-$v/.sxs-verified.json"
done
