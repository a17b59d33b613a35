#!/usr/bin/env bash
# Starts the stand-in signing server (see Program.cs). The first time, it makes a localhost TLS
# certificate and trusts it for the current user's Mono. Arguments: [--background] [user] [password].
# With --background it runs the server in the background and returns once it answers.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cert="$here/cert"

answers() { (exec 3<>/dev/tcp/localhost/8008) 2>/dev/null; }

background=false
if [ "${1:-}" = "--background" ]; then background=true; shift; fi
if $background && answers; then exit 0; fi

if [ ! -f "$cert/localhost.pfx" ]; then
  mkdir -p "$cert"
  # A subject of its own (O with the time), so that Mono never takes the certificate of another
  # checkout, trusted under the same CN, for this one's issuer.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=SignServer stand-in $(date +%s%N)/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$cert/key.pem" -out "$cert/cert.pem" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$cert/key.pem" -in "$cert/cert.pem" -out "$cert/localhost.pfx"
  cert-sync --user "$cert/cert.pem" >/dev/null
fi

dotnet build "$here/SignServer.csproj" -c Release -o "$here/bin/out" -nologo -v q
if ! $background; then
  exec dotnet "$here/bin/out/SignServer.dll" "$cert/localhost.pfx" "$@"
fi

nohup dotnet "$here/bin/out/SignServer.dll" "$cert/localhost.pfx" "$@" > "$cert/server.log" 2>&1 &
for _ in $(seq 1 60); do
  if answers; then exit 0; fi
  sleep 1
done
echo "The signing server stand-in did not start; see $cert/server.log" >&2
exit 1
