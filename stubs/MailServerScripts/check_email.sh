#!/usr/bin/env bash
# Stand-in for the company mail server's /script/check_email.sh, which 004 SshEmailServerIntegrationService runs over
# SSH (CheckEmailExistsStatus) and the admin API stand-in (stubs/MailServerApi) runs for GET api/v1/Email/IsExists.
# The mail server is this machine's postfix and dovecot (scripts/mail-setup.sh): a mailbox is the system user named by
# the address's local part, on a domain that postfix delivers locally (mydestination). Prints the phrase the C#
# matches: "... не существует в базе", "... существует в базе" or "... указан не верно".
# Usage: check_email.sh <email>
email=${1:-}
name=${email%@*}
domain=${email##*@}
served=" $(postconf -h mydestination | tr ',' ' ' | xargs) "
if [[ "$email" != *@* || ! "$name" =~ ^[a-z0-9_][a-z0-9._-]{0,31}$ || "$name" =~ ^[0-9]+$ || "$served" != *" $domain "* ]]; then
  echo "Адрес $email указан не верно"
elif id -u "$name" >/dev/null 2>&1; then
  echo "Почтовый ящик $email существует в базе"
else
  echo "Почтовый ящик $email не существует в базе"
fi
