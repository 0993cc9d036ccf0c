#!/usr/bin/env bash
# Stand-in download sources for RugrSetup: makes OUT (default build/downloads), a folder tree that
# mirrors each real address as host/path, holding archives in the shape the real ones have, built
# from small stand-in files. Serve it on this machine and point the setup at it:
#   python3 -m http.server 8766 --bind 127.0.0.1 -d build/downloads &
#   RUGR_DOWNLOADS=http://127.0.0.1:8766 mono RugrSetup/bin/Debug/RugrSetup.exe
# Needs `dotnet build Program.sln` first (the stand-in installer and ScriptHookVDotNet3).
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
out=${1:-$root/build/downloads}
hook=${HOOK_VERSION:-1.0.3889.0}
work=$(mktemp -d)
rm -rf "$out" && mkdir -p "$out"

# Microsoft's two installers: the stand-in installer under each name. The WebView2 address is a
# folder (fwlink/p/?LinkId=...), so its file is that folder's index.
installer=$root/stubs/installer/bin/Debug/msinstaller.exe
mkdir -p "$out/aka.ms/vs/17/release" "$out/go.microsoft.com/fwlink/p"
cp "$installer" "$out/aka.ms/vs/17/release/vc_redist.x64.exe"
cp "$installer" "$out/go.microsoft.com/fwlink/p/index.html"

# Script Hook V: its download page and the archive it links (bin/ScriptHookV.dll carries the version).
mkdir -p "$work/hook/bin" "$out/www.dev-c.com/gtav/scripthookv" "$out/www.dev-c.com/files"
echo "[assembly: System.Reflection.AssemblyFileVersion(\"$hook\")]" > "$work/hook.cs"
mcs -nologo -target:library -out:"$work/hook/bin/ScriptHookV.dll" "$work/hook.cs"
echo "stand-in ASI loader" > "$work/hook/bin/dinput8.dll"
echo "stand-in trainer" > "$work/hook/bin/NativeTrainer.asi"
echo "Script Hook V stand-in $hook" > "$work/hook/readme.txt"
(cd "$work/hook" && zip -qr "$out/www.dev-c.com/files/ScriptHookV_$hook.zip" .)
echo "<html><body><a href=\"/files/ScriptHookV_$hook.zip\">Download</a></body></html>" > "$out/www.dev-c.com/gtav/scripthookv/index.html"

# ScriptHookVDotNet: the latest-release record and its archive.
mkdir -p "$work/dotnet" "$out/api.github.com/repos/scripthookvdotnet/scripthookvdotnet/releases" \
  "$out/github.com/scripthookvdotnet/scripthookvdotnet/releases/download/v3.6.0"
cp "$root/stubs/ScriptHookVDotNet3/bin/Debug/ScriptHookVDotNet3.dll" "$work/dotnet/"
echo "stand-in loader" > "$work/dotnet/ScriptHookVDotNet.asi"
echo "stand-in v2 runtime" > "$work/dotnet/ScriptHookVDotNet2.dll"
echo "ScriptHookVDotNet stand-in 3.6.0" > "$work/dotnet/ReadMe.txt"
(cd "$work/dotnet" && zip -qr "$out/github.com/scripthookvdotnet/scripthookvdotnet/releases/download/v3.6.0/ScriptHookVDotNet.zip" .)
cat > "$out/api.github.com/repos/scripthookvdotnet/scripthookvdotnet/releases/latest" <<JSON
{"tag_name":"v3.6.0","assets":[{"name":"ScriptHookVDotNet.zip","browser_download_url":"https://github.com/scripthookvdotnet/scripthookvdotnet/releases/download/v3.6.0/ScriptHookVDotNet.zip"}]}
JSON
rm -rf "$work"
echo "made $out"
