#!/usr/bin/env bash
# Builds the native stand-ins for the Windows DLLs (winapi.c) into the folder given, beside the exe.
set -eu
out="$1"
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libwinspool.Drv.so" "$here/winapi.c" -lcups
cp "$out/libwinspool.Drv.so" "$out/libKernel32.so"
cp "$out/libwinspool.Drv.so" "$out/libuser32.so"
