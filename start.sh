#!/usr/bin/env bash
# Builds everything, starts the receiver stand-in in the background, runs the example under Xvfb
# with the frequencies (Hz) given, then ends the stand-in. Its port is the one in example/App.config.
set -u
cd "$(dirname "$0")"
dotnet build -v q SDRSharp.kinetic.slnx >/dev/null || exit 1
mono stubs/device/bin/Debug/net48/Device.exe 50556 &
device=$!
sleep 1
xvfb-run -a mono example/bin/Debug/net48/Example.exe "$@"
status=$?
kill $device
exit $status
