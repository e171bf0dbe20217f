#!/bin/bash
# Starts Galrelia.exe under Mono against the analyzer stand-in on serial bench 7 (/dev/ttyUSB7),
# after building what changed; under Xvfb when there is no screen. The bench stops with the program.
cd "$(dirname "$0")" || exit 1
dotnet build Galrelia.sln -nologo -v q > /dev/null || exit 1
bash stubs/SerialBench/start.sh 7 bin/AnalyzerSim.exe "$@" > /dev/null
export MONO_IOMAP=all LD_PRELOAD=$PWD/bin/libptyshim.so
cd bin
if [ -n "$DISPLAY" ]; then mono Galrelia.exe; else xvfb-run -a mono Galrelia.exe; fi
cd ..
bash stubs/SerialBench/stop.sh 7
