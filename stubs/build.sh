#!/bin/bash
# Builds the stand-ins that are compiled: libmsi.so (for msi.dll) and the stand-in servers.
set -e
cd "$(dirname "$0")"
# Cloud services stand-in (Certificate Manager, Tunnel Manager, SSH gateway, update hosts).
dotnet build CloudServices/CloudServices.csproj -v q -nologo
