#!/usr/bin/env bash
# Stand-in for what the controller's backup.take.sync runs: it looks for the file named by
# update_do_cmd_file in backupbin_path and passes it the backup folder. This takes a backup of
# $NETCO_DATA into that folder (update_do.sh <backup folder>) and waits for it.
set -euo pipefail
NETCO_BACKUPS="${1:?backup folder}" exec "$(dirname "$0")/take.sh"
