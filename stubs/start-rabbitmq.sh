#!/bin/bash
# Starts Debian's rabbitmq-server on localhost when it is not running: Mono's System.Messaging keeps
# the MSMQ queues there.
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    (rabbitmq-server >/tmp/rabbitmq.log 2>&1 &)
    rabbitmqctl -q wait --timeout 60 /var/lib/rabbitmq/mnesia/rabbit@$(hostname -s).pid >/dev/null 2>&1 || sleep 10
fi
