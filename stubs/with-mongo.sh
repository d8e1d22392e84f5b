#!/usr/bin/env bash
# Runs a command with the MongoDB stand-in (stubs/MongoStandIn) started on 127.0.0.1 with the port,
# user and password that the App.config files name, and stops the stand-in afterwards.
# Usage: bash stubs/with-mongo.sh COMMAND...
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/MongoStandIn" -o "$here/MongoStandIn/bin/run" -v q --nologo
dotnet "$here/MongoStandIn/bin/run/MongoStandIn.dll" 27017 kiosk kiosk-secret &
standin=$!
trap 'kill $standin' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null; do
    kill -0 $standin
    sleep 0.2
done
"$@"
