#!/usr/bin/env bash
# Stand-in for the updater client's update (update_do_cmd_file): unpacks the update package
# $NETCO_UPDATES/<package> into the install folder $NETCO_INSTALL.
set -euo pipefail
: "${NETCO_INSTALL:?NETCO_INSTALL names the install folder}"
mkdir -p "$NETCO_INSTALL"
unzip -q -o "$NETCO_UPDATES/${1:?update package}" -d "$NETCO_INSTALL"
echo "{ \"status\": \"ok\", \"error\": \"\", \"file\": \"$1\" }"
