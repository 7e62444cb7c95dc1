#!/usr/bin/env bash
# Builds the installer in Release and runs it under Mono as the README's start
# command does, each case in a fresh scratch folder with its own Dependencies/.
set -u
repo=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$repo/src" -c Release -nologo -v q || exit 1
trust=/usr/share/.mono/certs/Trust  # Mono's LocalMachine Root store
passed=0 failed=0

start_in_scratch() {  # $1: what to put in Dependencies/ as the certificate: der, junk or none; $2: der's subject
  scratch=$(mktemp -d)
  mkdir "$scratch/Dependencies"
  cert="$scratch/Dependencies/RallafenAppW10Certificate.cer"
  case $1 in
    der) openssl req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -subj "${2:-/CN=Rallafen Co}" \
           -days 1 -outform DER -out "$cert" 2>/dev/null ;;
    junk) echo "not a certificate" >"$cert" ;;
  esac
  (cd "$scratch" && MONO_IOMAP=all PATH="$repo/stubs:$PATH" \
    mono "$repo/src/bin/Release/net48/DralaZo.exe" >/dev/null)
}

untrust() {  # prints and removes the store's copy of $cert, if there is one
  local f
  for f in "$trust"/*.cer; do cmp -s "$f" "$cert" && echo "$f" && rm -f "$f"; done
}

install() {
  start_in_scratch der
  local trusted
  trusted=$(untrust)
  sed -n '/<MainBundle/,/\/>/p' "$scratch/Dependencies/RallafenApp.appinstaller" |
    grep -qF "Uri =\"$scratch\\Dependencies\\RallafenApp.msixbundle\"" && [ -n "$trusted" ]
}

no_certificate_writes_nothing() {
  start_in_scratch none
  [ -z "$(ls -A "$scratch/Dependencies")" ]
}

other_publisher_is_not_trusted() {
  start_in_scratch der "/CN=Other Co"
  [ -z "$(untrust)" ] && grep -qF "CN=Other Co" "$scratch/Dependencies/errorLog.txt"
}

bad_certificate_is_logged() {
  start_in_scratch junk
  grep -qi certificate "$scratch/Dependencies/errorLog.txt"
}

for case in install no_certificate_writes_nothing other_publisher_is_not_trusted bad_certificate_is_logged; do
  if $case; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $case"; fi
  rm -rf "$scratch"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
