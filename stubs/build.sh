#!/bin/bash
# Builds the stand-ins that are compiled: libmsi.so (for msi.dll) and the stand-in servers.
set -e
cd "$(dirname "$0")"
