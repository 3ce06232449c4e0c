#!/bin/bash
# Builds everything, then runs the tests under Mono on Xvfb. The tests' registry (HOME and
# MONO_REGISTRY_PATH) and temp folder (TMPDIR) are in a new temporary folder; their backup folder is
# /usr/share/PCDr/tempRollBack. Both folders are removed when the run ends.
set -e
cd "$(dirname "$0")"
dotnet build valrorel.slnx
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
registry=$(mktemp -d)
trap 'rm -rf "$registry" /usr/share/PCDr/tempRollBack' EXIT
mkdir "$registry/tmp"
HOME=$registry/home MONO_REGISTRY_PATH=$registry/machine TMPDIR=$registry/tmp xvfb-run -a mono "$runner" tests/bin/Debug/net48/valrorel.tests.dll "$@"
