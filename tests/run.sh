#!/usr/bin/env bash
# Installs what is missing, builds, starts the S3 stand-in, runs the tests (under Xvfb) and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb gcc
fi
[ -d stubs/s3rver/node_modules ] || (cd stubs/s3rver && npm ci --no-audit --no-fund)
gcc -shared -fPIC -o stubs/user32/libuser32.so stubs/user32/user32.c
dotnet build CALBELIX.slnx

data=$(mktemp -d)
node stubs/s3rver/node_modules/.bin/s3rver -d "$data" -a 127.0.0.1 -p 4568 --silent &
s3rver=$!
trap 'kill $s3rver; rm -rf "$data"' EXIT
for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/4568) 2>/dev/null && break; sleep 0.1; done

export AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568
xvfb-run -a dotnet test CALBELIX.slnx --no-build
