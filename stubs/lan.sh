#!/usr/bin/env bash
# Stand-in network for the tests and tries of NetworkDeploy: runs its arguments as a command in a
# private network namespace (unshare -n, with its own mounts for /etc/hosts) with two hosts, HOSTA on 198.51.100.10 and HOSTB on
# 198.51.100.11, each answered by Samba's nmbd (Debian package samba), and the portal stand-in
# stubs/portal.py on 127.0.0.1. The machine's own network namespace is never changed.
#   stubs/lan.sh COMMAND [ARGS...]
# Sets for the command: RMM_REMOTE_ROOT (kept when set, else a temporary folder) holding the
# folders HOSTA and HOSTB of the RmmExec stand-in, and NETWORKDEPLOY_PORTAL.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -n "${LAN_SH_NAMESPACE:-}" ] || LAN_SH_NAMESPACE=1 exec unshare -n -m bash "$0" "$@"

tmp=$(mktemp -d)
pids=()
cleanup() {
  [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null || true
  wait 2>/dev/null || true
  rm -rf "$tmp"
}
trap cleanup EXIT

ip link set lo up
ip link add lan0 type veth peer name lan1
ip addr add 198.51.100.10/32 dev lan0
ip addr add 198.51.100.11/32 dev lan1
ip link set lan0 up
ip link set lan1 up
# The hosts' names resolve as on a real network; the machine's /etc/hosts itself is not changed.
{ cat /etc/hosts; echo "198.51.100.10 HOSTA"; echo "198.51.100.11 HOSTB"; } > "$tmp/hosts"
mount --bind "$tmp/hosts" /etc/hosts

export RMM_REMOTE_ROOT=${RMM_REMOTE_ROOT:-$tmp/remote}
for host in HOSTA=198.51.100.10 HOSTB=198.51.100.11; do
  name=${host%%=*} address=${host#*=} dir=$tmp/$name
  mkdir -p "$dir"/{lock,state,cache,pid,private} "$RMM_REMOTE_ROOT/$name"
  cat > "$dir/smb.conf" <<EOF
[global]
netbios name = $name
workgroup = WORKGROUP
interfaces = $address/32
bind interfaces only = yes
lock directory = $dir/lock
state directory = $dir/state
cache directory = $dir/cache
pid directory = $dir/pid
private dir = $dir/private
log file = $dir/nmbd.log
EOF
  nmbd --foreground --no-process-group --configfile="$dir/smb.conf" </dev/null >/dev/null 2>&1 &
  pids+=($!)
done

port=8080
python3 "$here/portal.py" "$port" "$here/../tests/installers" operator@corp.example portal-password &
pids+=($!)
export NETWORKDEPLOY_PORTAL=http://127.0.0.1:$port

# Wait until both hosts answer a node status request and the portal listens.
for _ in $(seq 50); do
  nmblookup -A 198.51.100.10 >/dev/null && nmblookup -A 198.51.100.11 >/dev/null && ss -Hltn "sport = :$port" | grep -q . && break
  sleep 0.2
done

"$@"
