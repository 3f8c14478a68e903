#!/bin/sh
# Stand-in for the Chronelec decoder on the network (run as root): creates once a network
# namespace "chronelec" joined to this machine by a veth pair (this side 10.77.0.1/24, the
# decoder's side 10.77.0.2/24; both exist only inside this machine), then runs decoder.py in it.
#     stubs/decoder.sh [--port 2008] TRANSPONDER...
set -e
if ! ip netns list | grep -qw chronelec; then
    ip netns add chronelec
    ip link add chronelec0 type veth peer name chronelec1
    ip link set chronelec1 netns chronelec
    ip addr add 10.77.0.1/24 dev chronelec0
    ip link set chronelec0 up
    ip -n chronelec addr add 10.77.0.2/24 dev chronelec1
    ip -n chronelec link set chronelec1 up
fi
exec ip netns exec chronelec python3 "$(dirname "$0")/decoder.py" "$@"
