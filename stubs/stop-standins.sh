#!/bin/bash
# Stops the stand-ins that stubs/start-standins.sh started, by the process ids it wrote down.
STANDIN_DIR=${STANDIN_DIR:-/tmp/sylaren-standins}
PIDS="$STANDIN_DIR/pids"
[ -f "$PIDS" ] || { echo "no $PIDS: nothing to stop"; exit 0; }
pids=$(cat "$PIDS")
[ -n "$pids" ] && kill $pids 2> /dev/null
for i in $(seq 20); do
  alive=0
  for p in $pids; do kill -0 "$p" 2> /dev/null && alive=1; done
  [ $alive = 0 ] && break
  sleep 0.25
done
rm -f "$PIDS"
echo "stand-ins stopped"
