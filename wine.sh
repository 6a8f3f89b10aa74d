#!/usr/bin/env bash
# Runs a Windows program under Wine in Xvfb, in the project's own Wine prefix (.wine/), installing
# what is missing. Usage: ./wine.sh PROGRAM.exe [ARGS...]
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
need=()
command -v wine >/dev/null || need+=(wine wine64)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
[ -e /usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf ] || need+=(fonts-dejavu-core)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
# .NET's double-mapped executable memory (W^X) corrupts the runtime under this Wine when dynamic
# methods are freed.
export WINEPREFIX="${WINEPREFIX:-$root/.wine}" WINEDEBUG=-all WINEDLLOVERRIDES="winedbg.exe=d" DOTNET_EnableWriteXorExecute=0
if [ ! -e "$WINEPREFIX/drive_c/windows/Fonts/consola.ttf" ]; then
    wineboot -i >/dev/null 2>&1 || true
    for font in Arial 'Microsoft Sans Serif' 'Segoe UI' Tahoma; do
        wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontSubstitutes' /v "$font" /t REG_SZ /d 'DejaVu Sans' /f >/dev/null 2>&1
    done
    cp /usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf "$WINEPREFIX/drive_c/windows/Fonts/consola.ttf"
    wineserver -w
fi
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x1024x24" wine "$@"
fi
exec wine "$@"
