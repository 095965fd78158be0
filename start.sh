#!/usr/bin/env bash
# Starts Valnorio.exe under Mono in a stand-in Windows world, on the DISPLAY it is given, and
# passes its own arguments on to the program (--auto-action ..., --self-test-gui).
#   VALNORIO_WORLD             where the stand-in world is laid (default: .world in this checkout)
#   UNINSTALL_MODE=1           builds and starts the uninstall-mode exe instead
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

# The stand-in Windows folders, two Premiere Pro installs and the font API library.
mkdir -p "$world/AppData/Roaming" "$world/AppData/Local" "$world/Program Files (x86)/Common Files" \
    "$world/home" "$world/lib"
for year in 2023 2024; do
    premiere="$world/Program Files/Adobe/Adobe Premiere Pro $year"
    mkdir -p "$premiere/CEP/extensions"
    [ "$premiere/Adobe Premiere Pro.exe" -nt "$here/stubs/premiere.c" ] ||
        gcc -o "$premiere/Adobe Premiere Pro.exe" "$here/stubs/premiere.c"
done
[ "$world/lib/libwinfont.so" -nt "$here/stubs/winfont.c" ] ||
    gcc -shared -fPIC -o "$world/lib/libwinfont.so" "$here/stubs/winfont.c"
cat > "$exe_dir/Valnorio.exe.config" <<EOF
<configuration>
  <dllmap dll="gdi32.dll" target="$world/lib/libwinfont.so" />
  <dllmap dll="user32.dll" target="$world/lib/libwinfont.so" />
</configuration>
EOF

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

rc=0
env HOME="$world/home" APPDATA="$world/AppData/Roaming" LOCALAPPDATA="$world/AppData/Local" \
    ProgramFiles="$world/Program Files" "CommonProgramFiles(x86)=$world/Program Files (x86)/Common Files" \
    mono "$exe_dir/Valnorio.exe" "$@" || rc=$?
exit $rc
