#!/bin/bash
# Starts the built valrorel.exe here as it runs on Windows: under Mono with MONO_IOMAP=all, on Xvfb
# when no DISPLAY is set, with the reg.exe stand-in on PATH and the download server stand-in serving installer.url
# while it runs. Arguments go to valrorel.exe.
#   $VALROREL_HOME (default /tmp/valrorel) holds the registry and the install folder:
#   home/       HOME: HKCU, and the log under home/.config/MelvaTo/Installer/Logs/
#   machine/    MONO_REGISTRY_PATH: HKLM and HKCR
#   install/    the install folder, recorded as HKLM SOFTWARE\MelvaTo\PCDr ProgRoot, with the
#               launcher stand-in in it as uaclauncher.exe and applauncher.exe; each start of one
#               is written to install/launched.txt
# The backup folder is /usr/share/PCDr/tempRollBack.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=${VALROREL_HOME:-/tmp/valrorel}
mkdir -p "$root/home" "$root/machine" "$root/install"
export HOME=$root/home MONO_REGISTRY_PATH=$root/machine MONO_IOMAP=all PATH=$here/stubs/reg/bin/Debug/net48:$PATH
for exe in uaclauncher.exe applauncher.exe; do
    cp "$here/stubs/launcher/bin/Debug/net48/launcher.exe" "$root/install/$exe"
done
printf 'Windows Registry Editor Version 5.00\n\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\MelvaTo\\PCDr]\n"ProgRoot"="/.%s/"\n' "$root/install" > "$root/install.reg"
mono "$here/stubs/reg/bin/Debug/net48/reg.exe" import "$root/install.reg"
if [ -n "$DISPLAY" ]; then
    exec "$here/stubs/server/serve.sh" mono "$here/src/bin/Debug/net48/valrorel.exe" "$@"
fi
exec "$here/stubs/server/serve.sh" xvfb-run -a mono "$here/src/bin/Debug/net48/valrorel.exe" "$@"
