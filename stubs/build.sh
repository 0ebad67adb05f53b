#!/bin/sh
# Builds the Windows stand-in (windows.c) into lib/ under each DLL name that the Worker imports.
set -e
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/winstub.so windows.c
for dll in kernel32 user32 advapi32 wtsapi32 userenv powrprof; do
    ln -sf winstub.so "lib/$dll.dll.so"
done
