#!/usr/bin/env bash
# ./run.sh test   builds everything and runs the tests with the stand-ins of stubs/
# ./run.sh start  publishes the program where it runs on Linux and starts it with the stand-ins
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
# Setting.SetBasePath points every data folder here on Linux.
PUBLISH=/usr/local/share/ThingsProProxy/publish
STATE=$ROOT/.stubs
WEB=src/AspDotNetWebServer2
TESTS=tests/DeviceProvisionTool.Tests
mkdir -p "$STATE"

# Build and publish before the stand-ins' proxy and CA are set: NuGet needs the real network.
dotnet build DeviceProvisionTool.slnx -c Release
dotnet publish "$WEB/AspDotNetWebServer2.csproj" -c Release --no-build -o "$PUBLISH"

# Native scan library stand-in, under the name the program loads.
gcc -shared -fPIC -O2 -DSTUBS_DIR="\"$ROOT/stubs\"" -o "$STATE/DeviceProvisionToolLib.dll" stubs/native/DeviceProvisionToolLib.c
cp "$STATE/DeviceProvisionToolLib.dll" "$PUBLISH/"
cp "$STATE/DeviceProvisionToolLib.dll" "$TESTS/bin/Release/net10.0/"

# Client certificate AutoUpdateUCO loads from curl/ beside the program: a self-signed placeholder
# with the password the code passes (the update repository stand-in does not check it).
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Update client placeholder" \
  -keyout "$STATE/update-client.key" -out "$STATE/update-client.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$STATE/update-client.key" -in "$STATE/update-client.pem" \
  -out "$STATE/thingspro-proxy.pfx" -passout 'pass:<certificate-password>'
for dir in "$PUBLISH" "$TESTS/bin/Release/net10.0"; do mkdir -p "$dir/curl"; cp "$STATE/thingspro-proxy.pfx" "$dir/curl/"; done

# Network stand-in: devices and cloud services behind an HTTPS proxy.
# The update repository's data is a fresh copy each run; the tests may rewrite it.
cp stubs/network/update.json "$STATE/update.json"
export STUB_UPDATE_FILE=$STATE/update.json
rm -f "$STATE/port"
python3 stubs/network/proxy.py "$STATE" 2>"$STATE/network.log" &
PROXY_PID=$!
trap 'kill $PROXY_PID 2>/dev/null || true' EXIT
for _ in $(seq 100); do [ -f "$STATE/port" ] && break; sleep 0.1; done
export HTTPS_PROXY=http://127.0.0.1:$(cat "$STATE/port")
export SSL_CERT_FILE=$STATE/ca.pem
export PATH=$ROOT/stubs/bin:$PATH

case "${1:-}" in
  test)
    dotnet test "$TESTS" -c Release --no-build
    ;;
  start)
    dotnet dev-certs https >/dev/null
    cd "$PUBLISH"
    ./AspDotNetWebServer2
    ;;
  *)
    echo "usage: ./run.sh test|start" >&2
    exit 2
    ;;
esac
