#!/usr/bin/env bash
# Starts DataRun with its stand-ins: the Oracle stand-in (oracle-standin.sh), the WeChat and tracking API stand-in on
# 127.0.0.1:18601 (WebApiStandIn, records in WebApiStandIn/records.json, log in webapi.log beside DataRun.exe),
# then mono DataRun.exe with the arguments given: none starts the scheduler, job names run those jobs once.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
"$here/oracle-standin.sh"
dotnet build "$here/.." -nologo -v q >/dev/null
out="$here/../src/bin/Debug/net48"
if ! (exec 3<>/dev/tcp/127.0.0.1/18601) 2>/dev/null; then
    nohup mono "$here/WebApiStandIn/bin/Debug/net48/WebApiStandIn.exe" "$here/WebApiStandIn/records.json" >"$out/webapi.log" 2>&1 &
    sleep 1
fi
cd "$out"
exec mono DataRun.exe "$@"
