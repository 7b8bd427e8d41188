#!/usr/bin/env bash
# Stops what stubs/start.sh started.
cd "$(dirname "$0")"
[ -f .run/rabbitmq.pid ] && HOME="$PWD/.run/rabbitmq" rabbitmqctl -q -n torrozo@localhost stop > /dev/null 2>&1 && epmd -kill > /dev/null 2>&1
for pid in .run/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"; done
exit 0
