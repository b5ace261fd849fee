#!/usr/bin/env bash
# Makes the self-signed certificate for localhost that the licence stand-in serves https with (port 8703),
# places it where Mono's HttpListener serves https for that port, and makes Mono's client trust it.
# Once: when the certificate is in place, it does nothing.
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
[ -f "$dir/8703.cer" ] && [ -f "$dir/8703.pvk" ] && exit 0
mkdir -p "$dir"
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" \
  -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl x509 -in "$tmp/cert.pem" -outform DER -out "$dir/8703.cer"
openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$dir/8703.pvk" 2>/dev/null
cert-sync --user "$tmp/cert.pem" >/dev/null
rm -rf "$tmp"
