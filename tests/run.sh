#!/usr/bin/env bash
# The project's test command, run as root: installs what the tests need, builds the solution, and runs the tests inside
# network namespaces of the test's own: dcs-pc for the computer, one per simulated controller (stubs/Controller), joined by
# veth pairs on 10.77.N.0/24. Nothing runs in the machine's own network namespace; all of it is removed afterwards.
set -eu
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v ping >/dev/null || ! command -v ip >/dev/null; then
    apt-get update -q && apt-get install -y -q mono-devel iputils-ping iproute2
fi
dotnet build DCS.slnx

namespaces="dcs-pc dcs-c1 dcs-c2 dcs-c3"
cleanup() {
    for n in $namespaces; do
        ip netns pids "$n" 2>/dev/null | xargs -r kill -9
        ip netns del "$n" 2>/dev/null || true
    done
    rm -rf "${out:-}"
}
cleanup
trap cleanup EXIT
out=$(mktemp -d)
ip netns add dcs-pc
ip -n dcs-pc link set lo up
i=0
# MAC, model, name, firmware of each simulated controller
while read -r mac model name firmware; do
    i=$((i + 1))
    ip netns add "dcs-c$i"
    ip link add "pc$i" netns dcs-pc type veth peer name eth0 netns "dcs-c$i"
    ip -n "dcs-c$i" link set eth0 address "$mac"
    ip -n dcs-pc addr add "10.77.$i.1/24" brd + dev "pc$i"
    ip -n "dcs-c$i" addr add "10.77.$i.2/24" brd + dev eth0
    ip -n dcs-pc link set "pc$i" up
    ip -n "dcs-c$i" link set eth0 up
    (ip netns exec "dcs-c$i" mono stubs/Controller/bin/Debug/net48/Controller.exe "$model" "$name" "$firmware" "$out/$i.bin" >"$out/$i.log" 2>&1 &)
done <<'LIST'
00:22:fe:fa:ca:de DCS-400 Line_3 038008_12
02:00:00:00:00:02 DCS-800 Line_5 038012_4
02:00:00:00:00:03 DCS-400 Spare 038012_XX
LIST
for n in 1 2 3; do
    timeout 20 sh -c "until grep -q ready '$out/$n.log'; do sleep 0.2; done"
done

status=0
DCS_CONTROLLERS=$out PATH="$PWD/stubs:$PATH" DOTNET_CLI_TELEMETRY_OPTOUT=1 \
    ip netns exec dcs-pc dotnet test tests/Device_Update.Tests.csproj --no-build || status=$?
cat "$out"/*.log
exit $status
