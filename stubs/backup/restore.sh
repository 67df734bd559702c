#!/usr/bin/env bash
# Stand-in for the restore tool that the controller runs on backup.restore(.sync)
# (restore_cmd_file): restore.sh <restore folder> <backup folder> <backup zip name>
# unpacks the named backup over the restore folder.
set -euo pipefail
if [ $# -lt 3 ]; then echo "usage: restore.sh <restore folder> <backup folder> <backup zip>" >&2; exit 2; fi
mkdir -p "$1"
unzip -q -o "$2/$3" -d "$1"
echo "restored $3 into $1"
