#!/usr/bin/env bash
# Builds and tests, or starts, the program on this machine: net48 under Mono, under Xvfb when no
# display is set, as an ordinary user (Chromium refuses root without --no-sandbox).
#   bash run.sh test    build, then run every test (the tests start stubs/standin.py themselves)
#   bash run.sh start   start stubs/standin.py, point the program's settings at it, start the program
# As root it copies the checkout to that user's home (user: $WETAX_USER, default wetax) and runs there;
# what the program keeps beside its exe (logs, settings.json) stays from one start to the next.
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-start}

if [ "$(id -u)" = 0 ]; then
  user=${WETAX_USER:-wetax}
  id "$user" >/dev/null 2>&1 || useradd -m "$user"
  home=$(getent passwd "$user" | cut -d: -f6)
  mkdir -p "$home/WetaxAuto"
  tar --exclude=./.git --exclude=bin --exclude=obj -cf - . | tar -xf - -C "$home/WetaxAuto"
  chown -R "$user:" "$home/WetaxAuto"
  exec runuser -u "$user" -- env HOME="$home" DISPLAY="${DISPLAY:-}" PATH=/usr/local/bin:/usr/bin:/bin \
    bash "$home/WetaxAuto/run.sh" "$mode"
fi

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:77
  sleep 1
fi
# Selenium Manager has no Linux binary under Mono: hand it Debian's chromedriver.
export SE_CHROMEDRIVER=/usr/bin/chromedriver MONO_IOMAP=all

case "$mode" in
  test)
    dotnet test tests/WetaxAutomation.Tests
    ;;
  start)
    python3 stubs/standin.py --port 8765 & pids+=($!)
    export WETAX_VERSION_URL=http://127.0.0.1:8765/wetax_version.json \
           WETAX_SITE_URL=http://127.0.0.1:8765 \
           WETAX_TELEGRAM_URL=http://127.0.0.1:8765 WETAX_TELEGRAM_TOKEN=stub-token WETAX_TELEGRAM_CHAT=1000 \
           PATH="$PWD/stubs:$PATH"
    dotnet build src -v q -nologo
    mono src/bin/Debug/net48/WetaxAuto.exe
    ;;
  *) echo "usage: bash run.sh test|start" >&2; exit 2 ;;
esac
