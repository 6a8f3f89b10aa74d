#!/usr/bin/env bash
# Publishes a project self-contained for Windows on this machine's architecture.
# Usage: ./publish.sh PROJECT OUTPUT_FOLDER
set -euo pipefail
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
dotnet publish "$1" -c Release -r "$rid" --self-contained -o "$2" -v q -nologo
