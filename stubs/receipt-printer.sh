#!/usr/bin/env bash
# The POS receipt printer's stand-in: a CUPS queue named Receipt that writes each print job as a
# PDF (cups-pdf; under ~/PDF, /root/PDF for root). It installs what is missing, starts cupsd
# when it is not running and adds the queue. Read a receipt back with: pdftotext -layout FILE -
set -eu
packages="cups-daemon cups-client printer-driver-cups-pdf poppler-utils"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
running() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
if ! running; then
  cupsd
  for _ in $(seq 20); do running && break; sleep 0.5; done
fi
lpadmin -p Receipt -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
echo "Printer 'Receipt' ready; its receipts are written as PDF files under ~/PDF."
