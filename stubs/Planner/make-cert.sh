#!/usr/bin/env bash
# Makes a self-signed certificate for localhost for the planner stand-in, when there is none, and
# adds it to the system's trust store; Debian's ca-certificates-mono carries it into Mono's.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -f localhost.crt ] || [ ! -f localhost.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:TRUE \
        -keyout localhost.key -out localhost.crt 2>/dev/null
fi
cp localhost.crt /usr/local/share/ca-certificates/jallerix-planner-localhost.crt
update-ca-certificates >/dev/null
# The hook that updates Mono's store runs only when the list of certificates changes.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
