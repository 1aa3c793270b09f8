#!/usr/bin/env bash
# Builds, starts the server stand-in (stubs/Server) in the background and the phone stand-in
# (stubs/Phone) in the foreground; arguments go to the phone: [android|ios|uwp [major version]].
set -e
cd "$(dirname "$0")"
dotnet build SelroRo.sln -nologo -v q > /dev/null
tmp=$(mktemp -d)
export SSL_CERT_FILE=$tmp/root.pem HTTPS_PROXY=http://127.0.0.1:31223
dotnet stubs/Server/bin/Debug/net10.0/Server.dll >&2 &
server=$!
trap 'kill $server 2> /dev/null; rm -rf "$tmp"' EXIT
until (exec 3<> /dev/tcp/127.0.0.1/31223) 2> /dev/null; do sleep 0.2; done
dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll "$@"
