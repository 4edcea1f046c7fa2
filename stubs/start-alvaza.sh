#!/usr/bin/env bash
# Starts ALVAZA against the board stand-in (stands in for the demo board or the lab board behind
# the USB serial adapter): builds the ioctl shim if needed, starts stubs/standin/standin.py for the
# com=/device= arguments on /dev/ttyUSB0 (and, for com=Munduino with define=...FPGA..., the FPGA
# on /dev/ttyUSB1), runs mono on the built exe with the shim preloaded, and stops the stand-in(s)
# when the program exits. A restart from the File menu starts a new ALVAZA process; the script
# follows it (switching the stand-in when com= changed) until the last one exits.
#   usage: stubs/start-alvaza.sh [device=OBDEREN2947|OBDEREN2948|OBDEREN2949] [com=DC590|MunBinIF|Munduino]
#                                [expert=1] [define=A,B] [log=FILE]
#   environment: STANDIN_OPTS (stand-in inputs, default "--current 1.5 --voltage 5"),
#                ALVAZA_PORT (default /dev/ttyUSB0), ALVAZA_FPGA_PORT (default /dev/ttyUSB1)
set -u
ROOT=$(cd "$(dirname "$0")/.." && pwd)
SHIM=$ROOT/stubs/libptyioctl.so
EXE=$ROOT/ALVAZA/bin/Debug/net48/ALVAZA.exe
PORT=${ALVAZA_PORT:-/dev/ttyUSB0}
FPGA_PORT=${ALVAZA_FPGA_PORT:-/dev/ttyUSB1}
STANDIN_OPTS=${STANDIN_OPTS:---current 1.5 --voltage 5}
LOGDIR=$(mktemp -d /tmp/alvaza-standin.XXXXXX)
TOKEN=$$.$RANDOM
STANDIN_PIDS=()
CURRENT=""

[ -f "$SHIM" ] || gcc -shared -fPIC -o "$SHIM" "$ROOT/stubs/ptyioctl.c" -ldl || exit 1
[ -f "$EXE" ] || dotnet build "$ROOT/ALVAZA/ALVAZA.csproj" || exit 1

# value of key= among the arguments (key in any case), empty when absent
opt() {
	local key=$1 v="" a
	shift
	for a in "$@"; do
		case "${a,,}" in "$key"=*) v=${a#*=} ;; esac
	done
	echo "$v"
}

start_one() { # protocol port device
	local log=$LOGDIR/standin-$1.log pid i
	# shellcheck disable=SC2086
	python3 -u "$ROOT/stubs/standin/standin.py" --protocol "$1" --port "$2" --device "$3" $STANDIN_OPTS >"$log" 2>&1 &
	pid=$!
	STANDIN_PIDS+=("$pid")
	for i in $(seq 100); do
		grep -q READY "$log" && return 0
		kill -0 "$pid" 2>/dev/null || break
		sleep 0.1
	done
	echo "stand-in $1 on $2 did not start:" >&2
	cat "$log" >&2
	return 1
}

stop_standins() {
	local pid
	for pid in "${STANDIN_PIDS[@]}"; do
		kill "$pid" 2>/dev/null
		wait "$pid" 2>/dev/null
	done
	STANDIN_PIDS=()
	CURRENT=""
}

start_standins() { # ALVAZA arguments
	local com device defines proto want
	com=$(opt com "$@")
	device=$(opt device "$@")
	device=${device:-OBDEREN2947}
	defines=$(opt define "$@")
	case "${com,,}" in
		munbinif) proto=munbinif ;;
		munduino) proto=munduino ;;
		*) proto=dc590 ;;
	esac
	want="$proto $device $([[ $proto == munduino && ",$defines," == *,FPGA,* ]] && echo fpga)"
	[ "$want" == "$CURRENT" ] && return 0
	stop_standins
	start_one "$proto" "$PORT" "$device" || return 1
	if [[ $want == *fpga ]]; then
		start_one fpga "$FPGA_PORT" "$device" || return 1
	fi
	CURRENT=$want
}

# the newest ALVAZA process of this session (restarts inherit ALVAZA_SESSION), empty when none
successor() {
	local env
	for env in /proc/[0-9]*/environ; do
		if grep -qsz "^ALVAZA_SESSION=$TOKEN\$" "$env" 2>/dev/null; then
			basename "$(dirname "$env")"
		fi
	done | sort -n | tail -1
}

trap 'stop_standins; rm -rf "$LOGDIR"' EXIT
trap 'exit 130' INT TERM

start_standins "$@" || exit 1
ALVAZA_SESSION=$TOKEN LD_PRELOAD=$SHIM mono "$EXE" "$@"
rc=$?
sleep 1
while pid=$(successor) && [ -n "$pid" ]; do
	mapfile -d '' -t cmd <"/proc/$pid/cmdline"
	start_standins "${cmd[@]}"
	while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
done
exit $rc
