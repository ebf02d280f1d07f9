#!/usr/bin/env bash
# Local mail servers for the e-mail jobs and tests: Debian's postfix (SMTP, port 25) and dovecot (IMAP, port 143),
# installed when absent and started without systemd. Mailboxes are local system users with known passwords
# (see README, "Mail servers"): alice@storage.local / alice-password, bob@storage.local / bob-password.
# Mail for @storage.local is delivered to ~/Maildir, which dovecot serves. The company mail server's SSH side (sshd on
# 127.0.0.1:2222 and the scripts at /script) stands in for the e-mail integration over SSH. Safe to run again.
set -euo pipefail
domain=storage.local
need=()
command -v postfix >/dev/null || need+=(postfix)
command -v openssl >/dev/null || need+=(openssl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
[ -x /usr/sbin/dovecot ] || need+=(dovecot-imapd)
command -v tesseract >/dev/null || need+=(tesseract-ocr)  # OCR of the recognition stand-in (stubs/RecognitionServer)
tesseract --list-langs 2>/dev/null | grep -x eng >/dev/null || need+=(tesseract-ocr-eng)  # its English data
command -v pdftotext >/dev/null || need+=(poppler-utils)  # pdftotext and pdftoppm for the recognition stand-in
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
command -v dig >/dev/null || need+=(dnsutils)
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
# SMTP AUTH, as a mail server offers it: postfix asks dovecot's SASL (PLAIN, LOGIN against the mailboxes above), so a
# wrong sign-in is refused (the health check's made-up one among them, within its 3 s: no failure delays, and no
# authentication penalty, which anvil would add for each refusal from one address up to 15 s), while local
# delivery from 127.0.0.1 (mynetworks) goes out without one. The listener has a file of its own; postfix is switched
# once it is there.
cat > /etc/pam.d/dovecot <<'CONF'
#%PAM-1.0
# Written by scripts/mail-setup.sh: the mailboxes' passwords (system users), without pam_unix's failure delay, so that a
# refused sign-in over IMAP or SMTP AUTH is answered at once.
auth	required	pam_unix.so nullok nodelay
@include common-account
@include common-session
CONF
cat > /etc/dovecot/conf.d/99-storage-sasl.conf <<'CONF'
# Written by scripts/mail-setup.sh: dovecot's SASL for postfix's SMTP AUTH.
auth_failure_delay = 0
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
CONF
if pgrep -x dovecot >/dev/null; then doveadm reload; else /usr/sbin/dovecot; fi

# postfix's SMTP AUTH through dovecot's listener, once dovecot has made it.
for _ in $(seq 1 30); do [ -S /var/spool/postfix/private/auth ] && break; sleep 1; done
postconf -e "smtpd_sasl_auth_enable = yes" "smtpd_sasl_type = dovecot" "smtpd_sasl_path = private/auth" \
  "smtpd_relay_restrictions = permit_mynetworks, permit_sasl_authenticated, reject_unauth_destination"
postfix reload >/dev/null 2>&1

# The company mail server's SSH side (the e-mail integration over SSH, 004 SshEmailServerIntegrationService): sshd on
# 127.0.0.1:2222 without systemd, key sign-in only, root taking the key made here once (PEM RSA, which SSH.NET's
# PrivateKeyFile reads: base64 of /var/lib/storage-mail-ssh/id_rsa is the integration's privateKeyBase64), and the
# stand-in scripts of stubs/MailServerScripts at /script, where the integration runs them.
here=$(cd "$(dirname "$0")/.." && pwd)
ssh_dir=/var/lib/storage-mail-ssh
install -d -m 700 "$ssh_dir"
install -d -m 755 /script
[ -f "$ssh_dir/id_rsa" ] || ssh-keygen -q -m PEM -t rsa -b 3072 -N '' -C storage-mail-integration -f "$ssh_dir/id_rsa"
[ -f "$ssh_dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$ssh_dir/ssh_host_ed25519_key"
install -m 600 "$ssh_dir/id_rsa.pub" "$ssh_dir/authorized_keys"
install -m 755 "$here"/stubs/MailServerScripts/*.sh /script/
cat > "$ssh_dir/sshd_config" <<CONF
# Written by scripts/mail-setup.sh: SSH of the company mail server for the e-mail integration.
ListenAddress 127.0.0.1:2222
HostKey $ssh_dir/ssh_host_ed25519_key
PidFile /run/storage-mail-sshd.pid
AuthorizedKeysFile $ssh_dir/authorized_keys
PermitRootLogin prohibit-password
AuthenticationMethods publickey
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
CONF
install -d -m 755 /run/sshd
if [ -f /run/storage-mail-sshd.pid ] && kill -0 "$(cat /run/storage-mail-sshd.pid)" 2>/dev/null; then
  kill -HUP "$(cat /run/storage-mail-sshd.pid)"
else
  /usr/sbin/sshd -f "$ssh_dir/sshd_config"
fi

# Wait until all three answer.
for _ in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null && exit 0
  sleep 1
done
echo "mail-setup: IMAP (143), SMTP (25) or SSH (2222) does not answer" >&2
exit 1
