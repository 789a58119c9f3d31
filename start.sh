#!/bin/bash
# Builds the site and serves it on http://127.0.0.1:8080 until stopped.
cd "$(dirname "$0")" && dotnet build src -v q -nologo || exit 1
trap 'kill $(jobs -p)' EXIT; trap exit INT TERM
fastcgi-mono-server4 /applications=/:$PWD/src /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
wait
