#!/usr/bin/env bash
# Runs the built installer as its users do: its own process, from an empty folder, stubs/ first on PATH,
# against the release stand-in served from a copy of stubs/release on a free 127.0.0.1 port.
top=$(cd "$(dirname "$0")/.." && pwd)
installer=$top/src/bin/Debug/net10.0/FlusterInstaller
export PATH="$top/stubs:$PATH"
tmp=$(mktemp -d)
cp -r "$top/stubs/release" "$tmp/release"
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
port=$(free_port)
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$tmp/release" >/dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
passed=0 failed=0

# Runs the installer in the folder $tmp/CASE against SERVER; sets out and code
run() {
    mkdir -p "$tmp/$1" && cd "$tmp/$1" || exit 1
    out=$(FLUSTER_SERVER=$2 "$installer")
    code=$?
}
result() {
    if [ "$1" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $2"; printf '%s\n' "$out"; fi
}

run install "http://127.0.0.1:$port"
[ $code = 0 ] && grep -q "Installed Fluster" <<<"$out" && [ -f 'C:\Fluster/AppxManifest.xml' ] \
    && [ ! -e 'C:\Fluster/temp.msix' ] && [ "$(cat AppxPackages.txt)" = 'Fluster 1.0.0.0 C:\Fluster' ]
result $? install

# A powershell that refuses to register, as Windows does when developer mode is off
mkdir "$tmp/nodev" && printf '#!/bin/sh\necho "Deployment failed: developer mode is off" >&2\nexit 1\n' > "$tmp/nodev/powershell"
chmod +x "$tmp/nodev/powershell"
PATH="$tmp/nodev:$PATH" run register "http://127.0.0.1:$port"
[ $code = 1 ] && grep -q "Something went wrong.*developer mode is off" <<<"$out" && ! grep -q "Installed Fluster" <<<"$out"
result $? "registration fails"

mkdir -p "$tmp/existing/C:\Fluster"
run existing "http://127.0.0.1:$port"
[ $code = 1 ] && grep -q "already have an Fluster installation" <<<"$out" && [ -z "$(ls -A 'C:\Fluster')" ]
result $? "existing installation"

echo 0.9.0 > "$tmp/release/main/version.txt"
run outdated "http://127.0.0.1:$port"
[ $code = 1 ] && grep -q "outdated version" <<<"$out" && [ ! -e 'C:\Fluster' ]
result $? "outdated installer"

run unreachable "http://127.0.0.1:$(free_port)"
[ $code = 1 ] && grep -q "Error checking for updates" <<<"$out" && ! grep -q "Setting up Fluster" <<<"$out" \
    && [ ! -e 'C:\Fluster' ] && [ ! -e AppxPackages.txt ]
result $? "release host unreachable"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
