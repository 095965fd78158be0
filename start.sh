#!/usr/bin/env bash
# Starts Valnorio.exe under Mono in a stand-in Windows world, on the DISPLAY it is given, and
# passes its own arguments on to the program (--auto-action ..., --self-test-gui).
#   VALNORIO_WORLD             where the stand-in world is laid (default: .world in this checkout)
#   UNINSTALL_MODE=1           builds and starts the uninstall-mode exe instead
#   RUN_AS=USER                runs the program as that user, who is no administrator here
#   VALNORIO_RELEASE_INFO_URL  where the update check reads (default: stubs/release.json, served
#                              here on 127.0.0.1)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
world=${VALNORIO_WORLD:-$here/.world}
mode_args=()
exe_dir=$here/src/bin/Debug/net48
if [ "${UNINSTALL_MODE:-}" = 1 ]; then
    mode_args=(-p:UninstallMode=true)
    exe_dir=$here/src/bin/Uninstall/net48
fi
dotnet build "$here/src/Valnorio.csproj" -nologo -v q "${mode_args[@]}" >&2

bash "$here/stubs/world.sh" "$world" "$exe_dir"

# The product site's release info.
if [ -z "${VALNORIO_RELEASE_INFO_URL:-}" ]; then
    port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here/stubs" >/dev/null 2>&1 &
    server=$!
    trap 'kill $server 2>/dev/null || true' EXIT
    export VALNORIO_RELEASE_INFO_URL=http://127.0.0.1:$port/release.json
    for _ in $(seq 50); do
        python3 -c "import urllib.request; urllib.request.urlopen('$VALNORIO_RELEASE_INFO_URL')" 2>/dev/null && break
        sleep 0.1
    done
fi

run_as=()
if [ -n "${RUN_AS:-}" ]; then
    chmod -R a+rwX "$world"
    run_as=(setpriv --reuid="$RUN_AS" --regid="$(id -g "$RUN_AS")" --clear-groups)
fi
rc=0
"${run_as[@]}" env HOME="$world/home" APPDATA="$world/AppData/Roaming" LOCALAPPDATA="$world/AppData/Local" \
    ProgramFiles="$world/Program Files" "CommonProgramFiles(x86)=$world/Program Files (x86)/Common Files" \
    mono "$exe_dir/Valnorio.exe" "$@" || rc=$?
# An instance that relaunched itself for admin rights still reads the release info from here.
while pgrep -f "$exe_dir/Valnorio.exe" >/dev/null; do
    sleep 1
done
exit $rc
