#!/usr/bin/env bash
# Starts the service here with its stand-ins: the pairing server stand-in on 127.0.0.1:PORT
# (default 5080), a config.xml whose Dev.ServerAddress points at it (written anew when the server
# stand-in is started here, as it keeps its registrations in memory, so the service registers
# again; else only when none is there), and the cmd.exe/devcon.exe stand-ins on PATH. The driver
# stand-in is started on its own (README).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${1:-5080}
bin=$root/Service/bin/Debug/net48

started=
if ! (echo > /dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
  started=1
  node "$root/stubs/pairing-server/server.js" "$port" > "$bin/pairing-server.log" 2>&1 &
  sleep 1
  echo "pairing server stand-in started on 127.0.0.1:$port (log: $bin/pairing-server.log)"
fi

if [ -n "$started" ] || [ ! -f "$bin/config.xml" ]; then
  cat > "$bin/config.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<Config>
  <Dev>
    <ServerAddress>http://127.0.0.1:$port</ServerAddress>
    <Offline>false</Offline>
  </Dev>
</Config>
XML
fi

cd "$bin"
PATH=$root/stubs/windows-shell:$PATH MONO_IOMAP=all exec mono Service.exe
