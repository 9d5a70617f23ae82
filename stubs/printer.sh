#!/usr/bin/env bash
# Stand-in printer: a CUPS queue whose device writes each job to a file a test can read, with a
# generic PPD, set as the default destination. Debian's CUPS drops raw jobs sent to
# a file: device unwritten, so the device is the small backend "srfile", which writes the job's
# bytes (filtered or raw) to the file its URI names.
# Usage: stubs/printer.sh [queue] [output file]   (as root; defaults SrPrinter, /tmp/SrPrinter.prn)
set -eu
queue="${1:-SrPrinter}"
out="${2:-/tmp/$queue.prn}"
if ! command -v cupsd >/dev/null || [ ! -e /usr/include/cups/cups.h ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups libcups2-dev >/dev/null
fi
cat > /usr/lib/cups/backend/srfile <<'SH'
#!/bin/sh
[ $# -eq 0 ] && { echo 'direct srfile "Unknown" "Stand-in file device"'; exit 0; }
out="${DEVICE_URI#srfile:}"
if [ $# -ge 6 ]; then cat "$6"; else cat; fi > "$out.part" && chmod 644 "$out.part" && mv "$out.part" "$out"
SH
# Mode 0700 makes cupsd run the backend as root, so it may write where the URI says.
chmod 700 /usr/lib/cups/backend/srfile
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpadmin -p "$queue" -E -v "srfile:$out" -m drv:///sample.drv/generic.ppd
lpadmin -d "$queue"
cupsenable "$queue"
cupsaccept "$queue"
echo "queue $queue writes to $out"
# A second queue, ${queue}Draft, whose driver names its resolutions without dpi values.
draft="$(dirname "$out")/${queue}Draft.prn"
{ cat "/etc/cups/ppd/$queue.ppd"; printf '%s\n' '*OpenUI *Resolution/Print Quality: PickOne' '*DefaultResolution: Draft' \
    '*Resolution Draft/Draft: ""' '*Resolution Normal/Normal: ""' '*CloseUI: *Resolution'; } > "/tmp/${queue}Draft.ppd"
lpadmin -p "${queue}Draft" -E -v "srfile:$draft" -P "/tmp/${queue}Draft.ppd"
cupsenable "${queue}Draft"
cupsaccept "${queue}Draft"
echo "queue ${queue}Draft writes to $draft"
