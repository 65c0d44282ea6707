#!/usr/bin/env bash
# One case a job of the README, each through stubs/start in an empty folder of its own, with its
# own registry and TMPDIR. Needs the program built (dotnet build src).
start=$(cd "$(dirname "$0")/.." && pwd)/stubs/start
base=$(mktemp -d)
passed=0 failed=0
line="USBSecure isn't running and will be started..."

check() {
    if [ $? = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "failed: $1"; fi
}

# newcase NAME [START]: the case's folder; without START its registry has no USBSecure key
newcase() {
    dir=$base/$1 log=$base/$1/run/'\USBSecureControl.log'
    mkdir -p "$dir/run" "$dir/tmp" "$dir/registry"
    if [ -n "$2" ]; then
        key=$dir/registry/LocalMachine/system/currentcontrolset/services/usbsecure
        mkdir -p "$key"
        echo "<values><value name=\"Start\" type=\"int\">$2</value></values>" > "$key/values.xml"
    fi
}

run() { cd "$dir/run" && MONO_REGISTRY_PATH=$dir/registry TMPDIR=$dir/tmp "$@" "$start"; }
launch() { run exec > /dev/null & pid=$!; }
service() { pgrep -f "^$dir/tmp/USBSecure infinity"; }
started() { grep -qF "$line" "$log" 2> /dev/null && service > /dev/null; }
waitfor() { for i in $(seq 50); do "$@" && return 0; sleep 0.2; done; return 1; }
stop() { kill $pid $(service) 2> /dev/null; wait $pid 2> /dev/null; }

newcase first 2
launch
waitfor started
check "job 1: the log line is written and USBSecure started"
out=$(newcase second 2 && run timeout 10)
[ $? = 0 ] && [ -z "$out" ]
check "job 3: a second copy ends at once with 0, printing nothing"
sleep 11
[ "$(grep -cF "$line" "$log")" = 1 ] && service > /dev/null
check "job 1: a running USBSecure is left alone in the next round"
stop

newcase manual 3
(run timeout 10 > /dev/null) && [ ! -e "$log" ] && [ -z "$(service)" ]
check "job 2: with Start = 3 it ends with 0 and starts nothing"
kill $(service) 2> /dev/null

newcase nokey
launch
waitfor started
check "job 2: with no key it keeps watching and starts USBSecure"
stop

rm -rf "$base"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
