#!/bin/bash
# Serial test bench (stand-in for a USB serial adapter with a device behind it): a pseudo-terminal
# pair made by socat. The program side is /dev/ttyUSB<N>, which SerialPort.GetPortNames() lists;
# the device side is /tmp/serialbench<N>, where a device stand-in (a .exe of bin/, run by Mono
# with the device side as its first argument) answers. The programs that open the port need
# LD_PRELOAD=bin/libptyshim.so. Stop it with stop.sh <N>; the process ids are in /tmp/serialbench<N>.pid.
# Usage: start.sh N [stand-in.exe [its arguments]]
n=$1; shift
port=/dev/ttyUSB$n
side=/tmp/serialbench$n
pidfile=/tmp/serialbench$n.pid
socat pty,raw,echo=0,link=$port pty,raw,echo=0,link=$side < /dev/null > /dev/null 2>&1 &
echo $! > $pidfile
for i in $(seq 50); do [ -e $port ] && [ -e $side ] && break; sleep 0.1; done
if [ $# -gt 0 ]; then
    exe=$1; shift
    MONO_IOMAP=all mono "$exe" $side "$@" < /dev/null > /dev/null 2>&1 &
    echo $! >> $pidfile
fi
echo $port
