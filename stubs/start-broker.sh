#!/usr/bin/env bash
# Starts the RabbitMQ broker that stubs/System.Messaging hands the queue work on to, on 127.0.0.1:5672.
# Installs Debian's rabbitmq-server when missing; does nothing more when the port already listens.
set -e
listening() { (exec 3<>/dev/tcp/127.0.0.1/5672) 2>/dev/null; }
if ! command -v rabbitmq-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server >/dev/null
fi
if ! listening; then
  export RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 ERL_EPMD_ADDRESS=127.0.0.1 \
    RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
  rabbitmq-server -detached
fi
for _ in $(seq 120); do
  listening && exit 0
  sleep 1
done
echo "RabbitMQ did not take connections on 127.0.0.1:5672" >&2
exit 1
