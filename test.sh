#!/bin/bash
# Starts the site, runs the tests against it, stops the site.
cd "$(dirname "$0")"
./start.sh & site=$!
trap 'kill $site' EXIT
for i in {1..60}; do curl -sfm 9 127.0.0.1:8080/Notifications/GetAppKey >/dev/null && break; sleep 2; done
dotnet test tests
