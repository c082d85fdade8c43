#!/usr/bin/env bash
# Builds and starts the site at http://127.0.0.1:8080/ with the SQL Server stand-in, until stopped.
# `./run.sh test` runs the tests against it instead, then stops everything with the tests' status.
set -e
cd "$(dirname "$(readlink -f "$0")")"
if ! which fastcgi-mono-server4 nginx mcs >/dev/null; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y mono-fastcgi-server4 nginx-light mono-devel
fi
dotnet build src
dotnet build stubs/SqlServer
set -m
pids=()
trap exit INT TERM
trap 'for pid in "${pids[@]}"; do kill -- -$pid 2>/dev/null || true; done' EXIT
dotnet run --no-build --project stubs/SqlServer -- src/tFiles.sql & pids+=($!)
fastcgi-mono-server4 /applications=/:$PWD/src/ /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -p "$PWD/" -c nginx.conf -e /tmp/webapplication2-nginx.log & pids+=($!)
for i in $(seq 120); do
	curl -sf -o /dev/null http://127.0.0.1:8080/ && break
	sleep 1
done
echo "Site at http://127.0.0.1:8080/"
if [ "$1" = test ]; then
	dotnet test tests
else
	wait
fi
