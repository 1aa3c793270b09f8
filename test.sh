#!/usr/bin/env bash
# Builds, starts the server stand-in in the background, runs the tests and stops the server;
# the exit code is that of the tests.
set -e
cd "$(dirname "$0")"
dotnet build SelroRo.sln -nologo -v q
tmp=$(mktemp -d)
export SSL_CERT_FILE=$tmp/root.pem HTTPS_PROXY=http://127.0.0.1:31223 UPLOADS=$tmp/uploads
dotnet stubs/Server/bin/Debug/net10.0/Server.dll > "$tmp/server.log" 2>&1 &
server=$!
trap 'kill $server 2> /dev/null; rm -rf "$tmp"' EXIT
until (exec 3<> /dev/tcp/127.0.0.1/31223) 2> /dev/null; do sleep 0.2; done
sleep 0.5
kill -0 $server || { cat "$tmp/server.log"; exit 1; }
dotnet test tests/SelroRo.Tests --no-build "$@"
