#!/bin/bash
# Starts the stand-ins for the printers (one snmpd per stubs/printers/*.conf, on the address of its
# agentaddress line), the Xerox SOAP fault endpoint (127.0.0.3:80) and the monitoring-server stand-in
# (127.0.0.1:8089). Run from the repository root after the build; needs root (port 80 and 161).
# Process ids go to $STANDIN_DIR/pids (stubs/stop-standins.sh kills them); logs go to $STANDIN_DIR.
set -u
cd "$(dirname "$0")/.."
STANDIN_DIR=${STANDIN_DIR:-/tmp/sylaren-standins}
PIDS="$STANDIN_DIR/pids"
mkdir -p "$STANDIN_DIR"
[ -f "$PIDS" ] && stubs/stop-standins.sh
: > "$PIDS"
export MIBS=   # numeric OIDs only: snmpd and snmpget load no MIB files

for conf in stubs/printers/*.conf; do
  name=$(basename "$conf" .conf)
  mkdir -p "$STANDIN_DIR/snmp-$name"
  # Host-resources modules off, so hrDevice rows come only from the config's override lines.
  SNMP_PERSISTENT_DIR="$STANDIN_DIR/snmp-$name" snmpd -f -C -c "$conf" -Lf "$STANDIN_DIR/$name.log" \
    -I -smux,hr_device,hr_disk,hr_network,hr_other,hr_print,hr_proc,hr_partition &
  echo $! >> "$PIDS"
done

python3 stubs/printers/xerox_soap.py stubs/printers/xerox.conf 127.0.0.3 80 > "$STANDIN_DIR/xerox_soap.log" 2>&1 &
echo $! >> "$PIDS"

# --- monitoring-server stand-in ---
LOG="$STANDIN_DIR/server.log"
mono stubs/Server/bin/Debug/net48/ServerStandIn.exe 8089 stubs/Server/serverdata.json "$LOG" > "$STANDIN_DIR/server.out" 2>&1 &
echo $! >> "$PIDS"
SERVER_PORT=8089
# --- end of server stand-in lines ---

# Wait (up to 15 s) until every printer answers SNMP v1, and the SOAP and server ports accept connections.
ok=1
for conf in stubs/printers/*.conf; do
  addr=$(sed -n 's/^agentaddress udp:\([0-9.]*\):161/\1/p' "$conf")
  for i in $(seq 30); do
    snmpget -v1 -c public -r0 -t0.5 -Oqv "$addr" 1.3.6.1.2.1.1.1.0 > /dev/null 2>&1 && break
    [ "$i" = 30 ] && { echo "printer stand-in $conf ($addr) does not answer" >&2; ok=0; }
    sleep 0.5
  done
done
for target in 127.0.0.3/80 127.0.0.1/$SERVER_PORT; do
  for i in $(seq 30); do
    (exec 3<>"/dev/tcp/$target") 2> /dev/null && break
    [ "$i" = 30 ] && { echo "stand-in on $target does not answer" >&2; ok=0; }
    sleep 0.5
  done
done
[ $ok = 1 ] && echo "stand-ins running (pids in $PIDS)" || { echo "some stand-ins failed; see $STANDIN_DIR" >&2; exit 1; }
