#!/usr/bin/env bash
# Stand-in for the company mail server's /script/create_user.sh, which 004 SshEmailServerIntegrationService runs over
# SSH (AddEmail, AddEmailCheckExists) and the admin API stand-in (stubs/MailServerApi) runs for POST api/v1/Email.
# Creates the mailbox on this machine's postfix and dovecot (scripts/mail-setup.sh) as alice and bob are made: the
# system user named by the address's local part, with the password given and ~/Maildir, so dovecot serves it and
# postfix delivers to it at once. A taken address prints exactly "Почтовый ящик уже существует" (the phrase the C#
# compares, no line end); other errors go to stderr.
# Usage: create_user.sh <email> <password>
email=${1:-}
password=${2:-}
name=${email%@*}
domain=${email##*@}
served=" $(postconf -h mydestination | tr ',' ' ' | xargs) "
if [[ "$email" != *@* || ! "$name" =~ ^[a-z0-9_][a-z0-9._-]{0,31}$ || "$name" =~ ^[0-9]+$ || "$served" != *" $domain "* ]]; then
  echo "Адрес $email указан не верно" >&2
  exit 1
fi
if [ -z "$password" ]; then
  echo "Не задан пароль почтового ящика $email" >&2
  exit 1
fi
if id -u "$name" >/dev/null 2>&1; then
  printf '%s' "Почтовый ящик уже существует"
  exit 0
fi
if ! out=$(useradd -m -s /usr/sbin/nologin "$name" 2>&1) || ! out=$(printf '%s:%s\n' "$name" "$password" | chpasswd 2>&1); then
  echo "Не удалось создать почтовый ящик $email: $out" >&2
  exit 1
fi
install -d -o "$name" -g "$(id -gn "$name")" -m 700 "/home/$name/Maildir" "/home/$name/Maildir/cur" "/home/$name/Maildir/new" "/home/$name/Maildir/tmp"
echo "Почтовый ящик $email создан"
