#!/usr/bin/env bash
# Installs and starts Azurite and the storage key configuration stand-in on loopback, runs the tests, stops both.
set -eu
cd "$(dirname "$0")/.."
[ -x .azurite/node_modules/.bin/azurite ] || npm install --prefix .azurite --no-save azurite@3.37.0
.azurite/node_modules/.bin/azurite --silent --inMemoryPersistence --skipApiVersionCheck --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 &
azurite=$!
python3 stubs/storage-key-config.py 10010 &
config=$!
trap 'kill $azurite $config' EXIT
dotnet test tests/Evvovik.LoggingForwarderService.Tests
