#!/usr/bin/env bash
# Local mail servers for the e-mail jobs and tests: Debian's postfix (SMTP, port 25) and dovecot (IMAP, port 143),
# installed when absent and started without systemd. Mailboxes are local system users with known passwords
# (see README, "Mail servers"): alice@storage.local / alice-password, bob@storage.local / bob-password.
# Mail for @storage.local is delivered to ~/Maildir, which dovecot serves. Safe to run again.
set -euo pipefail
domain=storage.local
need=()
command -v postfix >/dev/null || need+=(postfix)
command -v openssl >/dev/null || need+=(openssl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
[ -x /usr/sbin/dovecot ] || need+=(dovecot-imapd)
command -v readpst >/dev/null || need+=(pst-utils)
if [ ${#need[@]} -gt 0 ]; then
  echo "postfix postfix/main_mailer_type select Internet Site" | debconf-set-selections
  echo "postfix postfix/mailname string $domain" | debconf-set-selections
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# Mailboxes: system users, their mail in ~/Maildir.
for u in alice bob; do
  id "$u" >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin "$u"
  echo "$u:$u-password" | chpasswd
  [ -d "/home/$u/Maildir" ] || install -d -o "$u" -g "$u" -m 700 "/home/$u/Maildir" "/home/$u/Maildir/cur" "/home/$u/Maildir/new" "/home/$u/Maildir/tmp"
done

# postfix: local delivery for the domain on the loopback only, no relaying elsewhere. It offers STARTTLS, as a mail
# server does, with a certificate for localhost that this machine trusts: the bus's SendEmailMessageHandler sends
# through .NET's SmtpClient with SSL always on (EmailConfiguration.EnableSsl) and fails on a server without it.
echo "$domain" > /etc/mailname
if [ ! -f /usr/local/share/ca-certificates/storage-smtp.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout /etc/postfix/storage-smtp.key -out /usr/local/share/ca-certificates/storage-smtp.crt 2>/dev/null
  update-ca-certificates >/dev/null
fi
postconf -e "myhostname = mail.$domain" "mydomain = $domain" "myorigin = $domain" \
  "mydestination = $domain, localhost, localhost.localdomain, mail.$domain" \
  "inet_interfaces = loopback-only" "inet_protocols = ipv4" "mynetworks = 127.0.0.0/8" \
  "home_mailbox = Maildir/" "mailbox_command =" "relayhost =" "smtputf8_enable = no" \
  "smtpd_tls_security_level = may" \
  "smtpd_tls_cert_file = /usr/local/share/ca-certificates/storage-smtp.crt" "smtpd_tls_key_file = /etc/postfix/storage-smtp.key" "compatibility_level = 3.6"
[ -f /etc/aliases.db ] || newaliases
# postfix copies these into its chroot when it starts.
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi

# dovecot: plain IMAP on the loopback, system users (PAM), mail in ~/Maildir; every mailbox has its special folders
# (made and subscribed on first use, with their special-use flags), as a mail server gives them.
cat > /etc/dovecot/conf.d/99-storage.conf <<'CONF'
# Written by scripts/mail-setup.sh: local IMAP for the storage server's e-mail jobs and tests.
listen = 127.0.0.1
protocols = imap
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_username_format = %n
mail_location = maildir:~/Maildir
namespace inbox {
  mailbox Drafts {
    auto = subscribe
    special_use = \Drafts
  }
  mailbox Sent {
    auto = subscribe
    special_use = \Sent
  }
  mailbox Trash {
    auto = subscribe
    special_use = \Trash
  }
  mailbox Junk {
    auto = subscribe
    special_use = \Junk
  }
}
CONF
if pgrep -x dovecot >/dev/null; then doveadm reload; else /usr/sbin/dovecot; fi

# Wait until both answer.
for _ in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null && exit 0
  sleep 1
done
echo "mail-setup: IMAP (143) or SMTP (25) does not answer" >&2
exit 1
