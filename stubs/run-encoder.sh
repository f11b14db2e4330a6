#!/usr/bin/env bash
# Starts the stand-in encoder (not the device): TCP on 127.0.0.1:80 and a serial line at
# /tmp/ttyRDS, after building the pty shim and the stand-in. Stop it with Ctrl-C.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
mkdir -p bin
mcs -out:bin/EncoderStandIn.exe EncoderStandIn.cs
LD_PRELOAD=$PWD/ptyserial.so exec mono bin/EncoderStandIn.exe
