#!/usr/bin/env bash
# Stand-in for the updater client's check (update_check_cmd_file), run from
# <controller exe folder>/app-lib/updater/client/. The folder $NETCO_UPDATES stands for the update
# server; this prints its update packages (*.zip) as JSON.
set -uo pipefail
if [ ! -d "${NETCO_UPDATES:-}" ]; then
    echo '{ "status": "error", "error": "update server folder NETCO_UPDATES not found", "updates": [] }'
    exit 1
fi
list=""
for f in "$NETCO_UPDATES"/*.zip; do
    [ -f "$f" ] || continue
    list="$list${list:+, }{ \"file\": \"$(basename "$f")\", \"size\": $(stat -c %s "$f") }"
done
echo "{ \"status\": \"ok\", \"error\": \"\", \"updates\": [$list] }"
