#!/usr/bin/env bash
# Builds SolroRix, publishes the self-test's update beside the exe with stubs/publish, runs `--self-test` and prints
# test-results.txt, then runs the launcher window against the stand-ins (tests/launcher.py). Fails when either fails.
set -eu
cd "$(dirname "$0")"
dotnet build -c Release -v q -nologo src
out=src/bin/Release/net48
stubs/publish 1 $out/publish stubs/client/Ragnarok.exe stubs/update/solrorix.grf
status=0; mono $out/SolroRix.exe --self-test || status=$?
cat $out/test-results.txt; echo
xvfb-run -a -s "-screen 0 1280x800x24" python3 tests/launcher.py || status=1
exit $status
