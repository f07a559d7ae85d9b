#!/usr/bin/env bash
# Stand-in mail application, registered as this desktop's mailto: handler by stubs/start.sh.
# Takes the mailto: URL, decodes it and writes the recipient, subject and body to
# ${LORMERO_MAIL:-/tmp/lormero-mail.txt}, replacing the message written before.
url=${1#mailto:}
decode() { printf '%b' "${1//%/\\x}"; }
to=${url%%\?*}
subject= body=
IFS='&' read -ra fields <<< "${url#*\?}"
for field in "${fields[@]}"; do
    case "${field%%=*}" in
        subject) subject=$(decode "${field#*=}") ;;
        body) body=$(decode "${field#*=}") ;;
    esac
done
printf 'To: %s\nSubject: %s\n\n%s\n' "$(decode "$to")" "$subject" "$body" > "${LORMERO_MAIL:-/tmp/lormero-mail.txt}"
