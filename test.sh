#!/usr/bin/env bash
# Builds the native stand-ins, starts the servers the tests need (RabbitMQ, the socket.io stand-in's
# packages), then builds the solution and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

# native device DLL stand-ins (stubs/native/*.c -> stubs/native/out/libNAME.so)
make -s -C stubs/native
export LD_LIBRARY_PATH="$root/stubs/native/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# RabbitMQ (the real one) for the message-queue tests
if command -v rabbitmq-server >/dev/null && ! rabbitmqctl status >/dev/null 2>&1; then
  (rabbitmq-server >/tmp/rabbitmq.log 2>&1 &)
  for _ in $(seq 60); do rabbitmqctl status >/dev/null 2>&1 && break; sleep 1; done
fi

# Node packages of the socket.io stand-in
if [ -f stubs/SocketIoServer/package.json ] && [ ! -d stubs/SocketIoServer/node_modules ]; then
  (cd stubs/SocketIoServer && npm ci --no-audit --no-fund --silent)
fi

log=$(mktemp)
set +e
# the test assemblies run one after another: several share the queue broker, the token pipe and fixed ports
dotnet build peldavik.windows.dzfp.slnx 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
if [ "$rc" -eq 0 ]; then
  dotnet test peldavik.windows.dzfp.slnx --no-build -m:1 "$@" 2>&1 | tee -a "$log"
  rc=${PIPESTATUS[0]}
fi
set -e
# one closing line for the whole run: "N passed, N failed"
grep -E '^(Passed|Failed)!' "$log" | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 \1/' |
  awk '{p+=$1; f+=$2} END {printf "%d passed, %d failed\n", p, f}'
rm -f "$log"
exit $rc
