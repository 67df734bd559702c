#!/usr/bin/env bash
# Stand-in for the updater client's validation (update_validate_cmd_file): tests the update
# package $NETCO_UPDATES/<package> and prints the result as JSON.
set -uo pipefail
package="$NETCO_UPDATES/${1:-}"
if [ -n "${1:-}" ] && [ -f "$package" ] && unzip -tq "$package" >/dev/null 2>&1; then
    echo "{ \"status\": \"ok\", \"error\": \"\", \"file\": \"$1\" }"
else
    echo "{ \"status\": \"error\", \"error\": \"update package '${1:-}' is missing or corrupted\", \"file\": \"${1:-}\" }"
    exit 1
fi
