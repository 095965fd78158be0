#!/usr/bin/env bash
# Lays the stand-in Windows world in which start.sh and the tests run Valnorio.exe:
#   bash stubs/world.sh WORLD EXE_DIR
# WORLD gets the Windows folders (AppData, Program Files, Common Files), a home for Mono's
# registry, and two stand-in Premiere Pro installs (2023, 2024) built from premiere.c. The font
# API stand-in, winfont.c, is built into WORLD/lib and mapped for gdi32.dll and user32.dll in
# EXE_DIR/Valnorio.exe.config.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
world=$1
exe_dir=$2
mkdir -p "$world/AppData/Roaming" "$world/AppData/Local" "$world/Program Files (x86)/Common Files" \
    "$world/home" "$world/lib"
for year in 2023 2024; do
    premiere="$world/Program Files/Adobe/Adobe Premiere Pro $year"
    mkdir -p "$premiere/CEP/extensions"
    [ "$premiere/Adobe Premiere Pro.exe" -nt "$stubs/premiere.c" ] ||
        gcc -o "$premiere/Adobe Premiere Pro.exe" "$stubs/premiere.c"
done
[ "$world/lib/libwinfont.so" -nt "$stubs/winfont.c" ] ||
    gcc -shared -fPIC -o "$world/lib/libwinfont.so" "$stubs/winfont.c"
cat > "$exe_dir/Valnorio.exe.config" <<END
<configuration>
  <dllmap dll="gdi32.dll" target="$world/lib/libwinfont.so" />
  <dllmap dll="user32.dll" target="$world/lib/libwinfont.so" />
</configuration>
END
