#!/usr/bin/env bash
# Installs the packages the back end needs to build and run, only those that are missing.
set -euo pipefail
packages="mono-complete mono-fastcgi-server4 nginx-light mariadb-server libgdiplus ghostscript gcc curl"
missing=""
for p in $packages; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
    echo "setup: installing$missing"
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
fi
command -v dotnet >/dev/null || { echo "setup: the .NET SDK (dotnet) is needed to build" >&2; exit 1; }
