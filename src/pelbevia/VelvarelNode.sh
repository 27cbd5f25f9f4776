#!/bin/sh
# Velvarel node control script.
#   start|stop|restart [contrib|sync|web]       the services under mono-service (all three by default)
#   rootDirectories                             the roots the web UI's directory browser offers, one a line
#   adjustFirewall <Service> allow|deny tcp|udp <port>

DIR=$(cd "$(dirname "$0")" && pwd)
# The web app's copy sits in web/, the programs one folder up.
[ -f "$DIR/pelbevia.exe" ] || DIR=$(dirname "$DIR")

program() {
	case "$1" in
		contrib) echo pelbevia ;;
		sync) echo zenravex ;;
		web) echo raltazo ;;
		*) echo "unknown service: $1" >&2; return 1 ;;
	esac
}

running() {
	[ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null
}

start() {
	name=$(program "$1") || return 1
	lock="$DIR/$name.lock"
	running "$lock" && return 0
	# node.config is read from the current directory
	cd "$DIR" && mono-service -d:"$DIR" -l:"$lock" "$name.exe"
}

stop() {
	name=$(program "$1") || return 1
	lock="$DIR/$name.lock"
	if running "$lock"; then
		pid=$(cat "$lock")
		kill "$pid"
		i=0
		while kill -0 "$pid" 2>/dev/null && [ $i -lt 10 ]; do
			sleep 1
			i=$((i + 1))
		done
		kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
	fi
	rm -f "$lock"
}

command=$1
[ $# -gt 0 ] && shift

case "$command" in
	start|stop|restart)
		[ $# -eq 0 ] && set -- contrib sync web
		status=0
		for service in "$@"; do
			case "$command" in
				start) start "$service" ;;
				stop) stop "$service" ;;
				restart) stop "$service" && start "$service" ;;
			esac || status=1
		done
		exit $status
		;;
	rootDirectories)
		echo /
		;;
	adjustFirewall)
		# Nothing to open where no iptables firewall is present.
		command -v iptables >/dev/null 2>&1 || exit 0
		rule="INPUT -p $3 --dport $4 -m comment --comment velvarel$1 -j ACCEPT"
		case "$2" in
			allow) iptables -C $rule 2>/dev/null || iptables -I $rule ;;
			deny) while iptables -D $rule 2>/dev/null; do :; done ;;
			*) echo "unknown action: $2" >&2; exit 1 ;;
		esac
		;;
	*)
		echo "usage: $0 start|stop|restart [contrib|sync|web] | rootDirectories | adjustFirewall <Service> allow|deny tcp|udp <port>" >&2
		exit 1
		;;
esac
