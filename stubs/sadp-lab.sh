#!/bin/sh
# The SADP lab (a stand-in for a camera network): a network namespace with lo up and a veth pair,
# lab0 10.77.0.1/24 and lab1 10.77.0.2/24, both inside it and with no route out, so scans and
# stand-in devices never reach the machine's real network.
# Usage, as root: stubs/sadp-lab.sh COMMAND [ARG...]   (creates the lab if needed, runs COMMAND in it)
set -eu
ns=velrotia-lab
if ! ip netns list | grep -qw "$ns"; then
    ip netns add "$ns"
    ip -n "$ns" link set lo up
    ip -n "$ns" link add lab0 type veth peer name lab1
    ip -n "$ns" addr add 10.77.0.1/24 dev lab0
    ip -n "$ns" addr add 10.77.0.2/24 dev lab1
    ip -n "$ns" link set lab0 up
    ip -n "$ns" link set lab1 up
fi
[ $# -gt 0 ] || { echo "usage: $0 COMMAND [ARG...]" >&2; exit 2; }
exec ip netns exec "$ns" "$@"
