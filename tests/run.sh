#!/usr/bin/env bash
# Builds ShadowStart, then runs each job under Mono the way a user does; needs a display (xvfb-run -a).
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
export MONO_IOMAP=all TMPDIR=$(mktemp -d)
dir=$TMPDIR/app; mkdir "$dir"
export OUT=$dir/out
# The target records where its assembly was loaded from and its process id.
echo 'class T { static void Main() { System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable("OUT"),
  typeof(T).Assembly.Location + " " + System.Diagnostics.Process.GetCurrentProcess().Id + "\n"); } }' > "$dir/t.cs"
mcs -out:"$dir/t.exe" "$dir/t.cs" || exit 1
temp=$TMPDIR/ShadowStartTemp.exe
passed=0 failed=0
start() { rm -f "$OUT" "$temp"; mono bin/Release/net48/ShadowStart.exe "$@" & pid=$!; }
waitfor() { for _ in $(seq 80); do eval "$1" && return; sleep 0.25; done; false; }
box() { xdotool search --name "^$1\$" >/dev/null; }
ran() { waitfor '[ -s "$OUT" ]' && read -r loc tpid < "$OUT"; }
shadow() { ran && [[ $loc == "$TMPDIR"/*/shadow/*/t.exe ]]; }
check() {
  if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
  kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null
}

start
check "usage box, nothing starts" 'waitfor "box OK" && ! box "Shadow Start" && [ ! -e "$temp" ]'
start -nodelay "$dir/t.exe"
check "plain start: launcher exits, temp copy runs the target shadowed" \
  'waitfor "! kill -0 $pid 2>/dev/null" && [ -e "$temp" ] && shadow && [ "$tpid" != "$pid" ]'
start -nocopy -nodelay "$dir/t.exe"
check "-nocopy: shadowed in this process, no temp copy" 'shadow && [ "$tpid" = "$pid" ] && [ ! -e "$temp" ]'
start -nocopy -nodelay -noshadow "$dir/t.exe"
check "-noshadow: own path, own process" 'ran && [ "$loc" = "$dir/t.exe" ] && [ "$tpid" != "$pid" ]'
start -nodelay -noshadow "$dir/t.exe"
check "-noshadow is passed on to the temp copy" 'ran && [ "$loc" = "$dir/t.exe" ]'
true & dead=$!; wait $dead
start -nocopy -nodelay -waitexit $dead "$dir/t.exe"
check "-waitexit with an ended process runs the target" 'shadow'
start -nocopy -nodelay -waitexit x "$dir/t.exe"
check "-waitexit with a non-numeric id: error box, no start" 'waitfor "box \"Shadow Start\"" && [ ! -e "$OUT" ]'
start -nodelay "$dir/none.exe"
check "missing application: box, not the error one, nothing runs" \
  'waitfor "box OK" && ! box "Shadow Start" && [ ! -e "$OUT" ] && [ ! -e "$temp" ]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
