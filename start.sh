#!/usr/bin/env bash
# Starts the maker's server stand-in (127.0.0.1:5080) and the program; the pages run at http://127.0.0.1:5100/
# (the web view stand-in shows that address in the window). Under Xvfb when there is no display; installs Xvfb,
# xauth and GTK 3 (the open/save dialogs) when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
web=BrileTia
need=()
command -v xvfb-run >/dev/null 2>&1 || need+=(xvfb)
command -v xauth >/dev/null 2>&1 || need+=(xauth)
/sbin/ldconfig -p 2>/dev/null | grep -q libgtk-3.so.0 || need+=(libgtk-3-0)
if [ ${#need[@]} -gt 0 ]; then
  (apt-get update -qq && apt-get install -y -qq "${need[@]}") >/dev/null 2>&1 || echo "${need[*]} could not be installed"
fi
if [ ! -d "$web/wwwroot/lib" ]; then
  npm install --prefix "$web" --no-audit --no-fund
  mkdir -p "$web/wwwroot/lib/bootstrap" "$web/wwwroot/lib/fontawesome-free"
  cp -r "$web/node_modules/bootstrap/dist" "$web/wwwroot/lib/bootstrap/"
  cp -r "$web/node_modules/@fortawesome/fontawesome-free/css" "$web/node_modules/@fortawesome/fontawesome-free/webfonts" "$web/wwwroot/lib/fontawesome-free/"
fi
dotnet build BrileTia.sln
dotnet stubs/Server/bin/Debug/net10.0/BrileTia.ServerStub.dll &
server=$!
trap 'kill $server' EXIT
run=(dotnet "$web/bin/Debug/net10.0/BrileTia.dll")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}"); fi
echo "Open http://127.0.0.1:5100/ in a browser."
"${run[@]}"
