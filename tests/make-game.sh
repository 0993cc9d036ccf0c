#!/usr/bin/env bash
# Makes a stand-in game folder for RugrSetup: DIR/GTA5.exe, a small program carrying the file version
# the setup reads (1.0.3889.0 unless VERSION is given).
set -e
dir=${1:?usage: make-game.sh DIR [VERSION]}
version=${2:-1.0.3889.0}
mkdir -p "$dir"
src=$(mktemp --suffix .cs)
echo "[assembly: System.Reflection.AssemblyFileVersion(\"$version\")] class Game { static void Main() { } }" > "$src"
mcs -nologo -out:"$dir/GTA5.exe" "$src"
rm -f "$src"
