#!/usr/bin/env bash
# Stand-in for the company mail server's /script/change_password_user.sh, which 004 SshEmailServerIntegrationService
# runs over SSH (ChangePassword) and the admin API stand-in (stubs/MailServerApi) runs for POST
# api/v1/Email/ChangePassword. Sets the password of the mailbox (the system user named by the address's local part,
# scripts/mail-setup.sh) on this machine's mail server; dovecot takes the new one at once. Errors go to stderr.
# Usage: change_password_user.sh <email> <password>
email=${1:-}
password=${2:-}
name=${email%@*}
domain=${email##*@}
served=" $(postconf -h mydestination | tr ',' ' ' | xargs) "
if [[ "$email" != *@* || ! "$name" =~ ^[a-z0-9_][a-z0-9._-]{0,31}$ || "$name" =~ ^[0-9]+$ || "$served" != *" $domain "* ]]; then
  echo "Адрес $email указан не верно" >&2
  exit 1
fi
if ! id -u "$name" >/dev/null 2>&1; then
  echo "Почтовый ящик $email не существует в базе" >&2
  exit 1
fi
if [ -z "$password" ] || ! out=$(printf '%s:%s\n' "$name" "$password" | chpasswd 2>&1); then
  echo "Не удалось сменить пароль почтового ящика $email: $out" >&2
  exit 1
fi
echo "Пароль почтового ящика $email изменён"
