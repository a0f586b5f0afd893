#!/bin/bash
# ./run.sh test     builds everything and runs all the tests
# ./run.sh example  runs the Utils.SerialPort example on the sample devices
set -eo pipefail
cd "$(dirname "$0")"
export PNP_DEVICES="${PNP_DEVICES:-$PWD/stubs/devices}"
dotnet build All.slnx -nologo -v quiet
case "$1" in
  test)
    cd tests/bin/Debug/net48
    status=0
    mono xunit.console.exe Tests.dll -noshadow | tee TestResult.txt || status=$?
    # The summary again as one plain closing line.
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' TestResult.txt |
      while read total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
      done
    exit $status ;;
  example)
    mono 002_UtilsSerialPort/example/bin/Debug/net48/SerialPortExample.exe ;;
  *)
    echo "usage: ./run.sh test|example" >&2
    exit 2 ;;
esac
