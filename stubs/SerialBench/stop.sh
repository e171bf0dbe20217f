#!/bin/bash
# Stops the serial test bench <N> started by start.sh: the stand-in and socat, by process id.
pidfile=/tmp/serialbench$1.pid
[ -f $pidfile ] && kill $(cat $pidfile) 2> /dev/null
rm -f $pidfile
