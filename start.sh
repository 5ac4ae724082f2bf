#!/bin/bash
# Starts the program on one end of a socat pseudo-terminal pair, with the device stand-in
# (stubs/DeviceStub.cs) on the other end.
# Usage: bash start.sh [file the stand-in writes what it receives to] [packet index it answers ERROR at]
set -e
cd "$(dirname "$0")"
[ -f stubs/ptyioctl.so ] || gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
dotnet build stubs/DeviceStub.csproj -nologo -v q
export LD_PRELOAD="$PWD/stubs/ptyioctl.so"
line=$(mktemp -d)
socat pty,raw,echo=0,link="$line/device" pty,raw,echo=0,link="$line/tool" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e "$line/tool" ]; do sleep 0.1; done
mono stubs/bin/Debug/net48/DeviceStub.exe "$line/device" "${1:-$line/received.bin}" $2 &
echo "通信串口: $line/tool"
echo "设备写入: ${1:-$line/received.bin}"
mono src/bin/Debug/net48/PartRouterAppDownloader.exe
