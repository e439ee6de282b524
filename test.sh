#!/usr/bin/env bash
# Installs what is missing (apt-get), starts the Firebird server, builds the solution and runs all
# tests under Mono and Xvfb. Ends with a line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
[ -x /usr/sbin/fbguard ] || need+=(firebird3.0-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
  mkdir -p /run/firebird3.0
  chown firebird:firebird /run/firebird3.0
  su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
  for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi

# The database tests reach the local server as SYSDBA: ISC_USER/ISC_PASSWORD from the server's password file.
if [ -r /etc/firebird/3.0/SYSDBA.password ]; then set -a; . /etc/firebird/3.0/SYSDBA.password; set +a; fi

dotnet build Backend.sln -c Release -nologo -v q

export MONO_IOMAP=all
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
log=$(mktemp)
set +e
xvfb-run -a mono "$runner" tests/Backend.Tests/bin/Release/net48/Backend.Tests.dll -noshadow -parallel none 2>&1 | tee "$log"
set -e
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$log" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
rm -f "$log"
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
