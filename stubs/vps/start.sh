#!/bin/bash
# Stand-in for a VPS running AmneziaWG 2.0 in Docker (container amnezia-awg2, interface awg0),
# reached over SSH: Debian's dropbear in its own mount namespace, so the host stays unchanged.
# Usage (root): start.sh ADDRESS PORT USER PASSWORD STATEDIR   prints "ready" once it listens.
# Stop: kill "$(cat STATEDIR/dropbear.pid)". USER gets uid 0 and PASSWORD through a private
# /etc/passwd and /etc/shadow; the VPS sees STATEDIR as /srv (server config /srv/awg0.conf,
# running interface /srv/awg0.state), bin/ as /usr/local/bin (docker, awg; on root's PATH) and
# has its own /tmp.
set -eu
[ $# -eq 5 ] || { echo "usage: $0 ADDRESS PORT USER PASSWORD STATEDIR" >&2; exit 2; }
for t in dropbear dropbearkey wg unshare perl; do
  command -v $t >/dev/null || { echo "vps stand-in: '$t' missing (apt-get install dropbear-bin wireguard-tools)" >&2; exit 1; }
done
here=$(cd "$(dirname "$0")" && pwd); mkdir -p "$5/etc"; s=$(cd "$5" && pwd); user=$3
grep -v "^$user:" /etc/passwd > "$s/etc/passwd"
echo "$user:x:0:0:VPS:/srv:/bin/sh" >> "$s/etc/passwd"
hash=$(P=$4 perl -e 'print crypt($ENV{P}, "\$6\$" . join "", map { ("a".."z", 0..9)[rand 36] } 1..16)')
echo "$user:$hash:19000:0:99999:7:::" > "$s/etc/shadow"; chmod 600 "$s/etc/shadow"

key=$(wg genkey); peer=$(wg genkey | wg pubkey); psk=$(wg genpsk)
cat > "$s/awg0.conf" <<CONF
[Interface]
Address = 10.66.66.1/24
ListenPort = 51443
PrivateKey = $key
Jc = 4
Jmin = 10
Jmax = 50
S1 = 52
S2 = 71
S3 = 24
S4 = 16
H1 = 1045231011-1045239999
H2 = 1893320478-1893329999
H3 = 2034512240-2034519999
H4 = 1177263300-1177269999

[Peer]
PublicKey = $peer
PresharedKey = $psk
AllowedIPs = 10.66.66.2/32
CONF
printf 'private-key %s\nlisten-port 51443\npeer %s %s 10.66.66.2/32\n' "$key" "$peer" "$psk" > "$s/awg0.state"
rm -f "$s/dropbear.pid"; [ -f "$s/host_key" ] || dropbearkey -t ed25519 -f "$s/host_key" >/dev/null 2>&1

unshare -m sh -c 'set -e; mount --bind "$1" /srv; mount --bind "$2" /usr/local/bin
  for f in passwd shadow; do mount --bind "$1/etc/$f" /etc/$f; done
  mount -t tmpfs tmpfs /tmp
  exec dropbear -F -E -m -p "$3" -r /srv/host_key -P /srv/dropbear.pid' sh "$s" "$here/bin" "$1:$2" \
  </dev/null >/dev/null 2>>"$s/dropbear.log" &
for _ in $(seq 100); do
  if [ -s "$s/dropbear.pid" ] && (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null; then echo "ready $1:$2 pid $(cat "$s/dropbear.pid")"; exit 0; fi
  kill -0 $! 2>/dev/null || break; sleep 0.1
done
echo "vps stand-in did not start:" >&2; cat "$s/dropbear.log" >&2; kill $! 2>/dev/null; exit 1
