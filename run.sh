#!/bin/bash
# ./run.sh test     builds everything and runs all the tests (under Xvfb)
# ./run.sh example  runs the Utils.SerialPort example on the sample devices
# ./run.sh start    starts the tray program on the sample devices, on the current X display;
#                   options after it go to the program (-enablelog -enableportselect -disablepwrswitch)
set -eo pipefail
cd "$(dirname "$0")"
export PNP_DEVICES="${PNP_DEVICES:-$PWD/stubs/devices}"
# Lets the program's backslash paths (Application.StartupPath + "\\plugins") work under Mono.
export MONO_IOMAP=all
dotnet build All.slnx -nologo -v quiet
case "$1" in
  test)
    cd tests/bin/Debug/net48
    status=0
    xvfb-run -a -s "-screen 0 1024x768x24" mono xunit.console.exe Tests.exe -noshadow | tee TestResult.txt || status=$?
    # The summary again as one plain closing line.
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' TestResult.txt |
      while read total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
      done
    exit $status ;;
  example)
    mono Utils.SerialPort/example/bin/Debug/net48/SerialPortExample.exe ;;
  start)
    # The Run key that "Load at Windows startup" writes always exists on Windows.
    mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
    shift
    cd XilinxUSBCable/src/bin/Debug/net48
    exec mono XilinxUSBCable.exe "$@" ;;
  *)
    echo "usage: ./run.sh test|example|start [options]" >&2
    exit 2 ;;
esac
