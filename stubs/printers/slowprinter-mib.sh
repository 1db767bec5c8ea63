#!/bin/sh
# Printer MIB of the late printer stand-in (slowprinter.conf), an snmpd pass_persist command: every request is
# answered "NONE" after 4 seconds, and pass_persist keeps no cache, so each printer check waits again.
while read c; do [ "$c" = PING ] && echo PONG && continue; read o; sleep 4; echo NONE; done
