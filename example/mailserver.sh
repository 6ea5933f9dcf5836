#!/usr/bin/env bash
# The example's local mail server: Debian's python3-aiosmtpd on the host and port that site/Web.config
# names (system.net/mailSettings/smtp/network), keeping each message as a file in the maildir
# site/App_Data/mail (new messages in site/App_Data/mail/new).
set -euo pipefail
cd "$(dirname "$0")"
network=$(grep -o '<network [^>]*>' site/Web.config)
host=$(sed -E 's/.*host="([^"]*)".*/\1/' <<<"$network")
port=$(sed -E 's/.*port="([^"]*)".*/\1/' <<<"$network")
mkdir -p site/App_Data/mail/cur site/App_Data/mail/new site/App_Data/mail/tmp
exec /usr/bin/python3 -m aiosmtpd -n -l "$host:$port" -c aiosmtpd.handlers.Mailbox site/App_Data/mail
