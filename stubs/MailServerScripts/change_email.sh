#!/usr/bin/env bash
# Stand-in for the company mail server's /script/change_email.sh, which 004 SshEmailServerIntegrationService runs over
# SSH (ChangeEmail) and the admin API stand-in (stubs/MailServerApi) runs for POST api/v1/Email/ChangeEmail. Renames
# the mailbox on this machine's mail server (scripts/mail-setup.sh): the system user of the old local part, its group
# and its home with ~/Maildir take the new local part, so dovecot and postfix answer under the new address at once and
# no longer under the old one. A taken new address prints exactly "Почтовый ящик уже существует" (the phrase the C#
# compares); other errors go to stderr.
# Usage: change_email.sh <email> <new email>
email=${1:-}
new_email=${2:-}
served=" $(postconf -h mydestination | tr ',' ' ' | xargs) "
for address in "$email" "$new_email"; do
  name=${address%@*}
  domain=${address##*@}
  if [[ "$address" != *@* || ! "$name" =~ ^[a-z0-9_][a-z0-9._-]{0,31}$ || "$name" =~ ^[0-9]+$ || "$served" != *" $domain "* ]]; then
    echo "Адрес $address указан не верно" >&2
    exit 1
  fi
done
old=${email%@*}
new=${new_email%@*}
if ! id -u "$old" >/dev/null 2>&1; then
  echo "Почтовый ящик $email не существует в базе" >&2
  exit 1
fi
if [ "$old" = "$new" ]; then
  echo "Почтовый ящик $email переименован в $new_email"
  exit 0
fi
if id -u "$new" >/dev/null 2>&1; then
  printf '%s' "Почтовый ящик уже существует"
  exit 0
fi
group=$(id -gn "$old")
# The mailbox's open IMAP sessions run as its user, whom usermod does not rename while they last: they are ended
# first (doveadm kick), again if a client comes straight back.
for _ in 1 2 3 4 5; do
  doveadm kick "$old" >/dev/null 2>&1
  out=$(usermod -l "$new" -d "/home/$new" -m "$old" 2>&1) && break
  sleep 1
done
if ! id -u "$new" >/dev/null 2>&1; then
  echo "Не удалось переименовать почтовый ящик $email: $out" >&2
  exit 1
fi
if [ "$group" = "$old" ] && ! out=$(groupmod -n "$new" "$old" 2>&1); then
  echo "Не удалось переименовать группу почтового ящика $email: $out" >&2
  exit 1
fi
echo "Почтовый ящик $email переименован в $new_email"
