#!/usr/bin/env bash
# Installs (Debian packages) and starts the servers the host and its tests use, on this machine
# only: PostgreSQL, Redis and RabbitMQ; then creates the database of appsettings.json and applies
# the message-store schema. Run as root; safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
command -v redis-server >/dev/null || missing+=(redis-server)
command -v rabbitmq-server >/dev/null || missing+=(rabbitmq-server)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# PostgreSQL: the newest cluster, a login role and the database named in ConnectionStrings:Default.
version=$(ls /etc/postgresql | sort -V | tail -n 1)
# Whether it runs is asked of the server itself: a machine that was stopped keeps the pid and lock
# files of its killed server, and the pid in them may now name another process.
if ! pg_isready -q; then
    rm -f "/var/lib/postgresql/$version/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.5432*
    pg_ctlcluster "$version" main start
fi
psql_admin() { su postgres -c "psql -q -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'meldezo'")" = 1 ] || psql_admin "CREATE ROLE meldezo LOGIN PASSWORD 'meldezo'"
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'meldezo_center'")" = 1 ] || psql_admin "CREATE DATABASE meldezo_center OWNER meldezo"
PGPASSWORD=meldezo PGOPTIONS='--client-min-messages=warning' psql -q -v ON_ERROR_STOP=1 -h localhost -U meldezo -d meldezo_center -f src/IxvaVel/Buses/MessageStores/MessageBusStore.sql

# Redis on loopback, without persistence.
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 -::1 --save "" --dir /tmp >/dev/null

# RabbitMQ with its default guest user, which may connect from this machine only.
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
    for _ in $(seq 60); do
        rabbitmqctl -q status >/dev/null 2>&1 && break
        sleep 2
    done
    rabbitmqctl -q await_startup
fi
echo "services: PostgreSQL, Redis and RabbitMQ are up"
