#!/bin/bash
# Builds the stand-ins that are compiled: libmsi.so (for msi.dll) and the stand-in servers.
set -e
cd "$(dirname "$0")"

# msi.dll for DTF, and the files that InstallVU runs from its own folder.
mkdir -p lib ../InstallVU/bin/Debug
gcc -shared -fPIC -O2 -Wall -o lib/libmsi.so libmsi/msi.c
cp bin/ndp48-x86-x64-allos-enu.exe msi/GalbemexUpdateClientSetup.msi ../InstallVU/bin/Debug/

# Cloud services stand-in (Certificate Manager, Tunnel Manager, SSH gateway, update hosts).
dotnet build CloudServices/CloudServices.csproj -v q -nologo
