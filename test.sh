#!/bin/bash
# Starts the site and the push-service stand-in, runs the tests against them, stops both.
cd "$(dirname "$0")"
(cd stubs && npm ci -s) || exit 1
./start.sh & site=$!
node stubs/node_modules/web-push-testing/src/bin/server.js 8090 & stub=$!
trap 'kill $site $stub' EXIT
for i in {1..60}; do curl -sfm 9 127.0.0.1:8080/Notifications/GetAppKey >/dev/null && break; sleep 2; done
dotnet test tests
