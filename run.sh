#!/usr/bin/env bash
# Builds the harness and the orchestrator stand-in, starts the stand-in on 127.0.0.1:8080, runs the harness
# against it, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/Mock4.csproj -v q -nologo
dotnet build stubs/orchestrator/Orchestrator.csproj -v q -nologo
dotnet stubs/orchestrator/bin/Debug/net10.0/Orchestrator.dll &
trap "kill $!" EXIT
# The harness gives the orchestrator 1 s, so it must answer on 8080 before the harness starts.
for i in $(seq 150); do (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null && break; sleep 0.2; done
dotnet src/bin/Debug/net10.0/Mock4.dll
