#!/usr/bin/env bash
# Starts the stand-ins (stubs/ICDServices) and then the ICD, with the shipped ICDServices.json and
# ICD.ini (paths under /tmp/ICD). Ctrl+C stops the ICD, then the stand-ins. Arguments go to the ICD
# (for example --getncpl).
set -e
cd "$(dirname "$0")"
dotnet build ICD.sln -nologo -v q
mkdir -p /tmp/ICD/claims /tmp/ICD/ccdws/CCD1
(cd stubs/ICDServices/bin/Debug/net10.0 && exec dotnet ICDServices.dll) &
services=$!
trap 'kill $services 2>/dev/null' EXIT
sleep 3
cd ALLALIX.ICD.MACOS/bin/Debug/net10.0
dotnet ICD.dll "$@"
