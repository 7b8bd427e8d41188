#!/usr/bin/env bash
# Starts on 127.0.0.1 what the program and its tests need, installing it first on a fresh machine; stubs/stop.sh stops it.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .run

start() { # name port command...
  local name=$1 port=$2; shift 2
  if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then return; fi
  nohup "$@" > .run/$name.log 2>&1 &
  echo $! > .run/$name.pid
  for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && return; sleep 0.2; done
  echo "$name did not start on port $port" >&2; cat .run/$name.log >&2; exit 1
}

[ -d mongod/node_modules ] || (cd mongod && npm ci --no-audit --no-fund --silent)
[ -d s3/node_modules ] || (cd s3 && npm ci --no-audit --no-fund --silent)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd > /dev/null)
command -v rabbitmq-server > /dev/null || (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server > /dev/null)
command -v spamd > /dev/null || (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq spamassassin > /dev/null)
command -v redis-server > /dev/null || (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server > /dev/null)

start mongod 27018 node mongod/server.js 27018
start kortex 8099 node kortex/server.js 8099 kortex/bootstrap.json
start sqlserver 14330 node sqlserver/server.js 14330
start s3 4568 node s3/node_modules/s3rver/bin/s3rver.js -d .run/s3 -a 127.0.0.1 -p 4568 --configure-bucket torrozo-files --configure-bucket torrozo-mail
start keycloak 8098 node keycloak/server.js 8098
start smtp 2525 /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox .run/mail
mkdir -p .run/rabbitmq/mnesia .run/rabbitmq/log && echo "[]." > .run/rabbitmq/enabled_plugins && chown -R rabbitmq .run/rabbitmq
start rabbitmq 5673 env ERL_EPMD_ADDRESS=127.0.0.1 RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_NODE_PORT=5673 \
  RABBITMQ_DIST_PORT=25673 RABBITMQ_NODENAME=torrozo@localhost RABBITMQ_MNESIA_BASE="$PWD/.run/rabbitmq/mnesia" \
  RABBITMQ_LOG_BASE="$PWD/.run/rabbitmq/log" RABBITMQ_ENABLED_PLUGINS_FILE="$PWD/.run/rabbitmq/enabled_plugins" \
  RABBITMQ_FEATURE_FLAGS_FILE="$PWD/.run/rabbitmq/feature_flags" rabbitmq-server
start spamd 7830 spamd -i 127.0.0.1 -p 7830 -A 127.0.0.1 -u debian-spamd --allow-tell --syslog stderr
start redis 6380 redis-server --port 6380 --bind 127.0.0.1 --save "" --appendonly no
