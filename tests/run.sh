#!/usr/bin/env bash
# Builds rtf2html and the caller stand-in, runs the converter on small inputs of its own and checks what it writes.
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q >/dev/null && dotnet build stubs/Caller -c Release -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
EXE=src/bin/Release/net48/rtf2html.exe
export MONO_IOMAP=all
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
passed=0; failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
# waits up to 10 s for a file
waitfor() { for i in $(seq 50); do [ -e "$1" ] && return 0; sleep 0.2; done; return 1; }
# starts the converter on WorkDir $1 as the README does; closing fd 3 releases the lock
start() { SECONDS=0; mkfifo "$1.in"; timeout 120 xvfb-run -a -s -noreset mono stubs/Caller/bin/Release/net48/Caller.exe $EXE "$1" < "$1.in" >/dev/null & pid=$!; exec 3> "$1.in"; }
# fails when the converter has not ended within 8 s, else gives its exit code
ended() { for i in $(seq 40); do kill -0 $pid 2>/dev/null || break; sleep 0.2; done; kill -0 $pid 2>/dev/null && return 99; wait $pid; }
# releases the lock, then as ended
stop() { exec 3>&-; ended; }
request() { printf '{"fileName":"%s","targetFormat":"%s"}' "$1" "$2" > "$T/r"; mv "$T/r" "${1%.rtf}.request"; }

out=$(mono $EXE); rc=$?
check usage '[ $rc = 1 ] && [ "$out" = "Usage: rtf2html.exe WorkDir" ]'

W=$T/work; start $W; waitfor $W/RTFConvert.lock
echo '{\rtf1\ansi {\b Bold} one}' > $W/a.rtf
cat > $W/b.rtf <<'RTF'
{\rtf1\ansi\ansicpg936 \'c4\'e3\'ba\'c3}
RTF
echo '{\rtf1\ansi Pic {\pict\pngblip\picw10\pich10 89504e470d0a1a0a0102}{\pict\jpegblip\picw10\pich10 ffd8ffe00304}}' > $W/p.rtf
echo '{\rtf1\ansi Plain words}' > $W/c.rtf
request $W/a.rtf html; request $W/b.rtf html; request $W/p.rtf html; request $W/c.rtf Text
waitfor $W/a.html; waitfor $W/b.html; waitfor $W/p.summary; waitfor $W/c.txt
check html 'grep -q "<strong>Bold</strong> one" $W/a.html && grep -q 你好 $W/b.html && [ ! -e $W/a.summary ] && [ ! -e $W/b.summary ] &&
  [ -z "$(ls $W/[ab].request $W/[ab].rtf 2>/dev/null)" ]'
check pictures 'cmp -s <(printf "\x89PNG\r\n\x1a\n\x01\x02") $W/p.files/image1.png && [ -e $W/p.files/image2.jpg ] &&
  grep -q "src=\"p.files/image1.png\"" $W/p.html && grep -q "{\"hasImg\":true}" $W/p.summary'
check text 'grep -q "Plain words" $W/c.txt && [ ! -e $W/c.request ]'

request $W/d.rtf html; sleep 1; echo '{\rtf1\ansi Other}' > $W/g.rtf; request $W/g.rtf html; waitfor $W/g.html; other=$?
echo '{\rtf1\ansi Late}' > $T/d; mv $T/d $W/d.rtf
check 'rtf arriving late' '[ $other = 0 ] && waitfor $W/d.html && grep -q Late $W/d.html'

while [ $SECONDS -lt 4 ]; do sleep 0.5; done
echo '{\rtf1\ansi Still here}' > $W/e.rtf; request $W/e.rtf html
check lifetime 'waitfor $W/e.html && grep -q "Still here" $W/e.html && stop'

W=$T/err; start $W; waitfor $W/RTFConvert.lock
printf '{"targetFormat":"html"}' > $W/x.request
waitfor $W/error.log; ended; rc=$?; exec 3>&-
check error 'grep -q "^Error processing file:" $W/error.log && [ $rc = 1 ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
