#!/bin/sh
# Stand-in for the router's Linux side (`exec sh`): sh in a private mount namespace where /opt is the
# router's <data>/opt and /tmp its <data>/tmp; /etc/shadow there is Entware's /opt/etc/shadow, or
# empty before Entware exists, so nothing run inside can change the host's.
# Usage: router-shell.sh <data-folder> <router-address> [sh arguments]
mkdir -p "$1/opt" "$1/tmp" || exit 1
exec unshare -m --propagation private sh -c '
mount --bind "$0/opt" /opt && mount --bind "$0/tmp" /tmp || exit 1
if [ -f /opt/etc/shadow ]; then mount --bind /opt/etc/shadow /etc/shadow; else mount --bind /dev/null /etc/shadow; fi
export ROUTER_ADDRESS="$1" PATH=/opt/bin:/opt/sbin:/sbin:/usr/sbin:/bin:/usr/bin HOME=/opt/root
shift; cd / && exec sh "$@"' "$@"
