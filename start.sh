#!/usr/bin/env bash
# Starts RenlaRel the way a user does, from the working folder given (default: run/), where
# db/, devices/, localStorage.dat and log.html live. The HR service stand-in runs on
# 127.0.0.1:$HR_PORT (default 8130) with the sample seed while the program runs, and the
# program's ServiceUrl points at it; one already running there is used and left running, so
# its sessions outlive the program. Without a DISPLAY the program runs under Xvfb. Names
# are looked up only on this machine (stubs/bin/localnet).
set -e
top=$(cd "$(dirname "$0")" && pwd)
work=${1:-$top/run}
mkdir -p "$work"
bash "$top/build.sh"
bin=$top/src/bin/Debug/net48
port=${HR_PORT:-8130}
sed "s#https://service.example#http://127.0.0.1:$port#" "$top/src/App.config" > "$bin/RenlaRel.exe.config"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  mono "$top/stubs/HrService/bin/Debug/net48/HrService.exe" "$port" "$top/stubs/HrService/seed.txt" &
  trap "kill $!" EXIT
fi
export MONO_IOMAP=all PATH="$top/stubs/bin:$PATH" LD_LIBRARY_PATH="$top/stubs/ole32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
cd "$work"
if [ -n "$DISPLAY" ]; then localnet mono "$bin/RenlaRel.exe"; else localnet xvfb-run -a -s "-screen 0 1280x800x24" mono "$bin/RenlaRel.exe"; fi
