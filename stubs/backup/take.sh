#!/usr/bin/env bash
# Stand-in for the backup tool that the controller runs on backup.take and backup.take.sync
# (backup_cmd_file): zips the data folder $NETCO_DATA into the backup folder, $NETCO_BACKUPS or
# the first argument when there is one (backup.take.sync passes it), as
# backup_<date>_<time>.zip and prints the zip's name.
set -euo pipefail
NETCO_BACKUPS="${1:-${NETCO_BACKUPS:-}}"
: "${NETCO_DATA:?NETCO_DATA names the data folder}" "${NETCO_BACKUPS:?NETCO_BACKUPS names the backup folder}"
mkdir -p "$NETCO_BACKUPS"
name="backup_$(date +%Y%m%d_%H%M%S_%N).zip"
cd "$NETCO_DATA"
zip -q -r "$NETCO_BACKUPS/$name.tmp" .
mv "$NETCO_BACKUPS/$name.tmp" "$NETCO_BACKUPS/$name"
echo "$name"
