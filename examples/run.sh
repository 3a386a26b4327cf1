#!/usr/bin/env bash
# Prepares a working folder for the example (the plugin folder under the literal name the
# framework uses, with the built studio plugin; `public` pointing at a folder whose depot holds
# the sample files; the registry in the folder; the file browser stand-in on PATH) and runs the
# example under mono. Usage: bash examples/run.sh [folder]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${1:-$here/work}
dotnet build "$here/../stubs/StudioPlugin/StudioPlugin.csproj" -nologo -v q >/dev/null
dotnet build "$here/Host/Host.csproj" -nologo -v q >/dev/null
rm -rf "$work"
plugins="$work/C:\\Program Files\\National Instruments\\Shared\\TestStand\\IOConfiguration Plugins\\"
mkdir -p "$plugins"
cp "$here/../stubs/StudioPlugin/bin/Debug/net48/StudioPlugin.dll" "$plugins"
export public="$work/Public"
depot="$public\\Documents\\National Instruments\\TestStand\\Shared\\IO Configurations"
mkdir -p "$depot"
cp "$here"/depot/*.sfp "$depot"
export MONO_REGISTRY_PATH="$work/Registry"
export PATH="$here/../stubs:$PATH"
cd "$work"
mono "$here/Host/bin/Debug/net48/Host.exe" "$work/Engine"
